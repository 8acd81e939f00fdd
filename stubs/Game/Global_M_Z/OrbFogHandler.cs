// Stands in for the game's class OrbFogHandler: the fog sphere that waits at a segment's origin, then closes in on the climbers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public partial class OrbFogHandler : Singleton<OrbFogHandler>
{
    public FogSphereOrigin[] origins = Array.Empty<FogSphereOrigin>();
    public FogSphere sphere;
    public PhotonView photonView;
    public int currentID;
    public float waitTime = 60f;
    public float currentWaitTime;
    public float speed = 1f;
    public float currentSize;
    public bool hasArrived;
    public bool isMoving;
    public float syncCounter;

    public static bool IsFoggingCurrentSegment
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            OrbFogHandler handler = Instance;
            return handler != null && handler.sphere != null && handler.currentID >= 0
                && handler.currentID < handler.origins.Length && handler.origins[handler.currentID] != null
                && !handler.origins[handler.currentID].disableFog;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (sphere == null)
            sphere = GetComponentInChildren<FogSphere>(true);
        if (photonView == null)
            photonView = GetComponent<PhotonView>();
        SetFogOrigin(0);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFogOrigin(int id)
    {
        currentID = id;
        currentWaitTime = 0f;
        hasArrived = false;
        isMoving = false;
        if (id < 0 || id >= origins.Length || sphere == null || origins[id] == null)
            return;
        FogSphereOrigin origin = origins[id];
        sphere.transform.position = origin.transform.position;
        currentSize = origin.size;
        sphere.currentSize = currentSize;
        sphere.ENABLE = origin.disableFog ? 0f : 1f;
    }

    public void Update()
    {
        if (sphere == null || currentID < 0 || currentID >= origins.Length)
            return;
        if (!isMoving)
            WaitToMove();
        else
            Move();
        syncCounter += Time.deltaTime;
        if (syncCounter > 5f && PhotonNetwork.IsMasterClient && photonView != null)
        {
            syncCounter = 0f;
            photonView.RPC(nameof(RPCA_SyncFog), RpcTarget.Others, currentSize, isMoving);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WaitToMove()
    {
        if (!PhotonNetwork.IsMasterClient || origins[currentID] == null || origins[currentID].disableFog)
            return;
        currentWaitTime += Time.deltaTime;
        if (currentWaitTime >= waitTime)
        {
            if (photonView != null)
                photonView.RPC(nameof(StartMovingRPC), RpcTarget.All);
            else
                StartMovingRPC();
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartMovingRPC()
    {
        isMoving = true;
        hasArrived = false;
    }

    // The sphere shrinks towards the next origin's size; once there it has arrived and stops.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move()
    {
        float target = currentID + 1 < origins.Length && origins[currentID + 1] != null ? origins[currentID + 1].size : 0f;
        currentSize = Mathf.MoveTowards(currentSize, target, speed * Time.deltaTime);
        sphere.currentSize = currentSize;
        if (Mathf.Approximately(currentSize, target))
        {
            isMoving = false;
            hasArrived = true;
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_SyncFog(float size, bool moving)
    {
        currentSize = size;
        isMoving = moving;
        if (sphere != null)
            sphere.currentSize = size;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_InitFog(int id, float size, bool moving)
    {
        SetFogOrigin(id);
        RPCA_SyncFog(size, moving);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator WaitForFogCatchUp()
    {
        while (isMoving && !hasArrived)
            yield return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator WaitForReveal()
    {
        while (sphere != null && sphere.REVEAL_AMOUNT < 1f)
        {
            sphere.REVEAL_AMOUNT = Mathf.MoveTowards(sphere.REVEAL_AMOUNT, 1f, Time.deltaTime);
            yield return null;
        }
    }
}
