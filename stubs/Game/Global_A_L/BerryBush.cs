// Stands in for the game's class BerryBush: a spawner that grows a random number of berries on its spawn spots.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class BerryBush : Spawner
{
    public Vector2 possibleBerries = new Vector2(1f, 3f);
    public float randomPow = 1f;

    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        int count = Mathf.RoundToInt(Mathf.Lerp(possibleBerries.x, possibleBerries.y, Mathf.Pow(UnityEngine.Random.value, randomPow)));
        List<Transform> chosen = new List<Transform>(spawnSpots);
        while (chosen.Count > count && chosen.Count > 0) chosen.RemoveAt(UnityEngine.Random.Range(0, chosen.Count));
        return base.SpawnItems(chosen);
    }
}
