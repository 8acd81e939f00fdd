// Stands in for the game's class PlayerMoveZone: a box that moves scouts standing in it (a current or a conveyor).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class PlayerMoveZone : MonoBehaviour
{
    public Bounds zoneBounds;
    public Vector3 moveVelocity;

    public void FixedUpdate()
    {
        Character local = Character.localCharacter;
        if (local == null || !zoneBounds.Contains(local.Center))
            return;
        Rigidbody body = local.GetComponent<Rigidbody>();
        if (body != null)
            body.AddForce(moveVelocity, ForceMode.Acceleration);
    }
}
