// Stands in for the game's class Beehive: a hive whose master-assigned instance id keeps its bees in step across clients.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Beehive : ItemComponent
{
    public static int currentMaxInstanceID;

    public PhotonView photonView;
    public bool spawnBees = true;
    public GameObject beesPrefab;
    public GameObject spawnedBees;
    public int instanceID = -1;
    public bool initialized;

    protected override void Awake()
    {
        base.Awake();
        if (photonView == null) photonView = GetComponent<PhotonView>();
    }

    private void Start()
    {
        if (PhotonNetwork.IsMasterClient) Init();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Init()
    {
        if (initialized) return;
        initialized = true;
        int id = currentMaxInstanceID + 1;
        if (photonView != null && PhotonNetwork.InRoom)
            photonView.RPC(nameof(SetInstanceIDRPC), RpcTarget.All, id, id);
        else
            SetInstanceIDRPC(id, id);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInstanceIDRPC(int instanceID, int maxInstanceID)
    {
        this.instanceID = instanceID;
        currentMaxInstanceID = Math.Max(currentMaxInstanceID, maxInstanceID);
        initialized = true;
        OnInstanceDataSet();
    }

    public void OnInstanceDataSet()
    {
        if (spawnBees && beesPrefab != null && spawnedBees == null)
            spawnedBees = Instantiate(beesPrefab, transform.position, Quaternion.identity);
    }
}
