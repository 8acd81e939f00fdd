// Stands in for the game's class Spider: hangs from its start point and drops onto whatever its downward cast finds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class Spider : MonoBehaviour
{
    public Transform startPoint;
    public float castRadius = 0.5f;
    public float castDistance = 20f;
    public float minRaycastDistance = 1f;
    public RaycastHit lastHit;
    public bool hasTarget;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        SpiderManager.instance.Register(this);
        if (startPoint == null)
            startPoint = transform;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public RaycastHit GetHit()
    {
        RaycastHit[] hits = new RaycastHit[8];
        int count = Physics.SphereCastNonAlloc(startPoint.position, castRadius, Vector3.down, hits, castDistance);
        RaycastHit best = default;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < count; i++)
        {
            if (hits[i].distance < minRaycastDistance || hits[i].distance >= bestDistance)
                continue;
            best = hits[i];
            bestDistance = hits[i].distance;
        }
        return best;
    }

    public void Tick()
    {
        lastHit = GetHit();
        hasTarget = lastHit.transform != null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (SpiderManager.instance != null)
            SpiderManager.instance.Unregister(this);
    }
}
