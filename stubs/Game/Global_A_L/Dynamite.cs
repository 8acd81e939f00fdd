// Stands in for the game's class Dynamite: a lit stick that explodes through its AOE when the fuse runs out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Dynamite : MonoBehaviour
{
    public PhotonView photonView;
    public float fuseTime = 5f;
    public bool lit;
    public AOE explosion;

    private void Awake()
    {
        if (photonView == null) photonView = GetComponent<PhotonView>();
        if (explosion == null) explosion = GetComponentInChildren<AOE>(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!lit) return;
        fuseTime -= Time.deltaTime;
        if (fuseTime > 0f) return;
        lit = false;
        if (explosion != null) explosion.Explode();
        if (photonView != null && photonView.IsMine) PhotonNetwork.Destroy(gameObject);
    }
}
