// Stands in for the game's class EruptionSpawner: the volcano's master-timed eruptions, spawned on every client by RPC.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class EruptionSpawner : MonoBehaviour
{
    public PhotonView photonView;
    public GameObject eruption;
    public Vector2 timeBetweenEruptions = new Vector2(10f, 30f);
    public float radius = 50f;
    public float untilNext = 10f;

    private void Awake()
    {
        if (photonView == null) photonView = GetComponent<PhotonView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!PhotonNetwork.IsMasterClient) return;
        untilNext -= Time.deltaTime;
        if (untilNext > 0f) return;
        untilNext = UnityEngine.Random.Range(timeBetweenEruptions.x, timeBetweenEruptions.y);
        Vector2 offset = UnityEngine.Random.insideUnitCircle * radius;
        Vector3 position = transform.position + new Vector3(offset.x, 0f, offset.y);
        if (photonView != null) photonView.RPC(nameof(RPCA_SpawnEruption), RpcTarget.All, position);
        else RPCA_SpawnEruption(position);
    }

    [PunRPC]
    public void RPCA_SpawnEruption(Vector3 position)
    {
        if (eruption != null) Instantiate(eruption, position, Quaternion.identity);
    }
}
