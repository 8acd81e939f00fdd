// Stands in for the game's class TornadoSpawner: the master spawns a tornado at one of its points after a random wait.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class TornadoSpawner : MonoBehaviour
{
    public PhotonView view;
    public float minSpawnTimeFirst = 60f;
    public float maxSpawnTimeFirst = 120f;
    public float minSpawnTime = 120f;
    public float maxSpawnTime = 240f;
    public float untilNext;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (view == null)
            view = GetComponent<PhotonView>();
        untilNext = UnityEngine.Random.Range(minSpawnTimeFirst, maxSpawnTimeFirst);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!PhotonNetwork.IsMasterClient)
            return;
        untilNext -= Time.deltaTime;
        if (untilNext > 0f)
            return;
        untilNext = UnityEngine.Random.Range(minSpawnTime, maxSpawnTime);
        SpawnTornado();
    }

    public Vector3 GetSpawnPos()
    {
        Transform points = transform.Find("TornadoPoints");
        if (points == null || points.childCount == 0)
            return transform.position;
        return points.GetChild(UnityEngine.Random.Range(0, points.childCount)).position;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnTornado()
    {
        GameObject tornado = PhotonNetwork.Instantiate("Tornado", GetSpawnPos(), Quaternion.identity);
        Tornado component = tornado != null ? tornado.GetComponent<Tornado>() : null;
        if (component != null && component.view != null && view != null)
            component.view.RPC(nameof(Tornado.RPCA_InitTornado), RpcTarget.All, view.ViewID);
    }
}
