// Stands in for the game's class WaterfallTrigger: pushes scouts standing in a waterfall down, and can knock them over.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class WaterfallTrigger : MonoBehaviour
{
    public float force = 10f;
    public float drag = 1f;
    public bool ragdoll;
    public float ragdollLength = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerStay(Collider other)
    {
        Character character = other.GetComponentInParent<Character>();
        if (character == null || character != Character.localCharacter)
            return;
        Rigidbody body = character.GetComponent<Rigidbody>();
        if (body == null)
            return;
        body.AddForce(Vector3.down * force, ForceMode.Acceleration);
        body.linearVelocity *= 1f - Mathf.Clamp01(drag * Time.fixedDeltaTime);
    }
}
