// Stands in for the game's class WaterfallPusher: knocks a scout entering the splash back and down, with a cooldown and a sound.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class WaterfallPusher : MonoBehaviour
{
    public SFX_PlayOneShot sfx;
    public float knockback = 10f;
    public float downwardKnockback = 5f;
    public float fallTime = 1f;
    public float cooldown = 1f;
    public float lastPush = float.NegativeInfinity;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
        Character character = other.GetComponentInParent<Character>();
        if (character == null || character != Character.localCharacter || Time.time - lastPush < cooldown)
            return;
        lastPush = Time.time;
        Rigidbody body = character.GetComponent<Rigidbody>();
        if (body != null)
        {
            Vector3 away = character.Center - transform.position;
            away.y = 0f;
            body.AddForce(away.normalized * knockback + Vector3.down * downwardKnockback, ForceMode.VelocityChange);
        }
        if (sfx != null)
            sfx.PlayOneShot();
    }
}
