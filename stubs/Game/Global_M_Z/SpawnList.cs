// Stands in for the game's class SpawnList: a weighted list of prefabs that spawners draw items from.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Peak;

public partial class SpawnList : MonoBehaviour
{
    public List<SpawnEntry> items = new List<SpawnEntry>();

    public GameObject GetSingleSpawn()
    {
        int total = 0;
        foreach (SpawnEntry entry in items)
            total += Mathf.Max(0, entry.weight);
        if (total == 0)
            return null;
        int roll = UnityEngine.Random.Range(0, total);
        foreach (SpawnEntry entry in items)
        {
            roll -= Mathf.Max(0, entry.weight);
            if (roll < 0)
                return entry.prefab;
        }
        return null;
    }

    public List<GameObject> GetSpawns(int count, bool canRepeat)
    {
        List<GameObject> result = new List<GameObject>();
        List<SpawnEntry> remaining = new List<SpawnEntry>(items);
        for (int i = 0; i < count; i++)
        {
            int total = 0;
            foreach (SpawnEntry entry in remaining)
                total += Mathf.Max(0, entry.weight);
            if (total == 0)
                break;
            int roll = UnityEngine.Random.Range(0, total);
            for (int j = 0; j < remaining.Count; j++)
            {
                roll -= Mathf.Max(0, remaining[j].weight);
                if (roll >= 0)
                    continue;
                result.Add(remaining[j].prefab);
                if (!canRepeat)
                    remaining.RemoveAt(j);
                break;
            }
        }
        return result;
    }
}
