// Stands in for the game's class LootData: on an item prefab, which spawn pools it can come from and how likely; plus the pool tables built from all items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class LootData : MonoBehaviour
{
    public static Dictionary<SpawnPool, Dictionary<ushort, int>> AllSpawnWeightData;

    public SpawnPool spawnPools;
    public int weight = 10;

    public static void PopulateLootData()
    {
        AllSpawnWeightData = new Dictionary<SpawnPool, Dictionary<ushort, int>>();
        foreach (Item item in SingletonAsset<ItemDatabase>.Instance.itemLookup.Values)
        {
            if (item == null) continue;
            LootData loot = item.GetComponent<LootData>();
            if (loot == null) continue;
            foreach (SpawnPool pool in Enum.GetValues(typeof(SpawnPool)))
            {
                if ((int)pool == 0 || (loot.spawnPools & pool) != pool) continue;
                if (!AllSpawnWeightData.TryGetValue(pool, out Dictionary<ushort, int> weights))
                    AllSpawnWeightData[pool] = weights = new Dictionary<ushort, int>();
                weights[item.itemID] = loot.weight;
            }
        }
    }

    public static GameObject GetRandomItem(SpawnPool pool)
    {
        if (AllSpawnWeightData == null) PopulateLootData();
        if (!AllSpawnWeightData.TryGetValue(pool, out Dictionary<ushort, int> weights) || weights.Count == 0) return null;
        int total = 0;
        foreach (int value in weights.Values) total += value;
        int roll = UnityEngine.Random.Range(0, total);
        foreach (KeyValuePair<ushort, int> entry in weights)
        {
            roll -= entry.Value;
            if (roll < 0) return ItemDatabase.TryGetItem(entry.Key, out Item item) ? item.gameObject : null;
        }
        return null;
    }

    public static List<GameObject> GetRandomItems(SpawnPool pool, int count, bool canRepeat, GameObject fallback)
    {
        List<GameObject> result = new List<GameObject>();
        for (int attempt = 0; result.Count < count && attempt < count * 10; attempt++)
        {
            GameObject item = GetRandomItem(pool);
            if (item == null) break;
            if (!canRepeat && result.Contains(item)) continue;
            result.Add(item);
        }
        while (result.Count < count && fallback != null) result.Add(fallback);
        return result;
    }
}
