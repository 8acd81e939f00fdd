// Stands in for the game's class DesertRockSpawner: a level generation step that scatters the desert rocks it can clear again.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class DesertRockSpawner : LevelGenStep
{
    public GameObject[] decor = Array.Empty<GameObject>();
    public int count = 10;
    public float radius = 20f;
    public readonly List<GameObject> spawned = new List<GameObject>();

    public override void ExecuteImmediately()
    {
        Clear();
        for (int index = 0; index < count && decor.Length > 0; index++)
        {
            Vector2 offset = UnityEngine.Random.insideUnitCircle * radius;
            GameObject prefab = decor[UnityEngine.Random.Range(0, decor.Length)];
            if (prefab == null) continue;
            spawned.Add(HelperFunctions.SpawnPrefab(prefab, transform.position + new Vector3(offset.x, 0f, offset.y), Quaternion.identity, transform));
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Clear()
    {
        foreach (GameObject item in spawned)
            if (item != null) DestroyImmediate(item);
        spawned.Clear();
    }
}
