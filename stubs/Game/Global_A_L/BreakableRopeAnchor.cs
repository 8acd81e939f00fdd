// Stands in for the game's class BreakableRopeAnchor: a rope anchor that gives way some time after someone climbs its rope.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class BreakableRopeAnchor : MonoBehaviour
{
    public PhotonView photonView;
    public RopeAnchorWithRope anchor;
    public Vector2 breakableTimeMinMax = new Vector2(5f, 10f);
    public float breakAnimTime = 1f;
    public float dropSegments = 3f;
    public float willBreakInTime;
    public bool isBreaking;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (photonView == null) photonView = GetComponent<PhotonView>();
        if (anchor == null) anchor = GetComponent<RopeAnchorWithRope>();
        willBreakInTime = UnityEngine.Random.Range(breakableTimeMinMax.x, breakableTimeMinMax.y);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (anchor == null || anchor.rope == null) return;
        if (!isBreaking && anchor.rope.charactersClimbing.Count > 0)
        {
            willBreakInTime -= Time.deltaTime;
            if (willBreakInTime <= 0f) isBreaking = true;
        }
        if (isBreaking && PhotonNetwork.IsMasterClient)
        {
            anchor.rope.photonView.RPC("Detach_Rpc", RpcTarget.All, dropSegments);
            enabled = false;
        }
    }
}
