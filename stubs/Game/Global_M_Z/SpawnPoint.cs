// Stands in for the game's class SpawnPoint: where a scout appears at the start of a run; the local one picks the local scout's spot.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class SpawnPoint : MonoBehaviour
{
    public static SpawnPoint LocalSpawnPoint;
    public static List<SpawnPoint> allSpawnPoints = new List<SpawnPoint>();
    public int index;
    public bool startPassedOut;

    public void OnEnable()
    {
        if (!allSpawnPoints.Contains(this))
            allSpawnPoints.Add(this);
        if (LocalSpawnPoint == null || index == PhotonNetwork.LocalPlayer?.ActorNumber - 1)
            LocalSpawnPoint = this;
    }

    public void OnDisable()
    {
        allSpawnPoints.Remove(this);
        if (LocalSpawnPoint == this)
            LocalSpawnPoint = allSpawnPoints.Count > 0 ? allSpawnPoints[0] : null;
    }
}
