// Stands in for the game's class Antlion: the sand pit creature that drags in characters who come close.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Antlion : MonoBehaviour
{
    public PhotonView view;
    public float range = 3f;
    public float pullForce = 10f;

    private void Awake()
    {
        if (view == null) view = GetComponent<PhotonView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Character local = Character.localCharacter;
        if (local == null) return;
        Vector3 toPit = transform.position - local.Center;
        if (toPit.magnitude < range) local.AddForce(toPit.normalized * pullForce * Time.deltaTime);
    }
}
