// Stands in for the game's class FakeItemSticky: keeps a fake item stuck where something hits it from moving it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class FakeItemSticky : MonoBehaviour
{
    public Rigidbody body;
    public bool stuck = true;

    private void OnCollisionEnter(Collision collision)
    {
        OnCollide(collision);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCollide(Collision collision)
    {
        if (body == null) body = GetComponent<Rigidbody>();
        if (stuck && body != null) body.isKinematic = true;
    }
}
