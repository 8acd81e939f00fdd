// Stands in for the game's class NetworkedObjectSpawner: the master spawns a networked object (a tumbleweed) at random intervals.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class NetworkedObjectSpawner : MonoBehaviour
{
    public GameObject objToSpawn;
    public Vector3 spawnOffset;
    public float minRate = 10f;
    public float maxRate = 30f;
    public float randomPow = 1f;
    public float counter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        SetCounter();
    }

    public void SetCounter()
    {
        counter = Mathf.Lerp(minRate, maxRate, Mathf.Pow(UnityEngine.Random.value, randomPow));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!PhotonNetwork.IsMasterClient || objToSpawn == null)
            return;
        counter -= Time.deltaTime;
        if (counter > 0f)
            return;
        SpawnObject();
        SetCounter();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnObject()
    {
        PhotonNetwork.InstantiateRoomObject(objToSpawn.name, transform.position + spawnOffset, Quaternion.identity);
    }
}
