// Stands in for the game's class Breakable: an item part that shatters when it hits something hard enough.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Breakable : ItemComponent
{
    public float breakOnCollision = 15f;
    public GameObject[] instantiateOnBreak = Array.Empty<GameObject>();
    public bool broken;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollisionEnter(Collision collision)
    {
        if (broken || collision == null || collision.relativeVelocity.magnitude < breakOnCollision) return;
        if (item != null && item.itemState != ItemState.Ground) return;
        broken = true;
        foreach (GameObject piece in instantiateOnBreak)
            if (piece != null) Instantiate(piece, transform.position, transform.rotation);
        if (item != null && item.view != null && item.view.IsMine) PhotonNetwork.Destroy(item.gameObject);
    }
}
