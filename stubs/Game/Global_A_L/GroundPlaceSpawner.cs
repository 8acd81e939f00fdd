// Stands in for the game's class GroundPlaceSpawner: a spawner that places a random number of items on the ground around it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class GroundPlaceSpawner : Spawner
{
    public Vector2 possibleItems = new Vector2(1f, 3f);

    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        int count = Mathf.RoundToInt(UnityEngine.Random.Range(possibleItems.x, possibleItems.y));
        List<Transform> chosen = new List<Transform>(spawnSpots);
        while (chosen.Count > count && chosen.Count > 0) chosen.RemoveAt(UnityEngine.Random.Range(0, chosen.Count));
        return base.SpawnItems(chosen);
    }
}
