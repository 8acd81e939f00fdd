// Stands in for the game's class TrackableNetworkObject: an item part that gets a run-wide instance number from the master, so its tracker finds it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class TrackableNetworkObject : ItemComponent
{
    public static int currentMaxInstanceID;
    public static Action<int> OnTrackableObjectCreated;

    public PhotonView photonView;
    public int instanceID = -1;
    public bool initialized;

    protected override void Awake()
    {
        base.Awake();
        if (photonView == null)
            photonView = GetComponent<PhotonView>();
    }

    public void Start()
    {
        TryInitIfMaster();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TryInitIfMaster()
    {
        if (initialized || !PhotonNetwork.IsMasterClient)
            return;
        Init();
    }

    public void Init()
    {
        int id = currentMaxInstanceID + 1;
        if (photonView != null && PhotonNetwork.InRoom)
            photonView.RPC(nameof(SetInstanceIDRPC), RpcTarget.All, id, id, true);
        else
            SetInstanceIDRPC(id, id, true);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInstanceIDRPC(int instanceID, int maxInstanceID, bool autoSpawnTracker)
    {
        this.instanceID = instanceID;
        currentMaxInstanceID = Math.Max(currentMaxInstanceID, maxInstanceID);
        initialized = true;
        OnInstanceDataSet();
        if (autoSpawnTracker)
            OnTrackableObjectCreated?.Invoke(instanceID);
    }

    public virtual void OnInstanceDataSet()
    {
    }
}
