// Stands in for the game's class Looker: a creature whose head turns to watch the nearest scout.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Looker : MonoBehaviour
{
    public PhotonView view;
    public Transform head;
    public float range = 20f;
    public float turnSpeed = 3f;

    private void Awake()
    {
        if (view == null) view = GetComponent<PhotonView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Transform turning = head != null ? head : transform;
        Character closest = null;
        float best = range;
        foreach (Character character in Character.AllCharacters)
        {
            if (character == null) continue;
            float distance = Vector3.Distance(character.Center, turning.position);
            if (distance < best)
            {
                best = distance;
                closest = character;
            }
        }
        if (closest == null) return;
        Vector3 toTarget = closest.Center - turning.position;
        if (toTarget == Vector3.zero) return;
        turning.rotation = Quaternion.Slerp(turning.rotation, Quaternion.LookRotation(toTarget), turnSpeed * Time.deltaTime);
    }
}
