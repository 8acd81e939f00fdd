// Stands in for the game's class SlipperyJellyfish: a jellyfish that makes a scout who touches it slip.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class SlipperyJellyfish : MonoBehaviour
{
    public TriggerRelay relay;
    public float slipTime = 1f;

    public void Awake()
    {
        if (relay == null)
            relay = GetComponentInParent<TriggerRelay>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
        Character character = other.GetComponentInParent<Character>();
        if (character == null || character != Character.localCharacter)
            return;
        Rigidbody body = character.GetComponent<Rigidbody>();
        if (body != null)
            body.AddForce(transform.forward * 5f, ForceMode.VelocityChange);
    }
}
