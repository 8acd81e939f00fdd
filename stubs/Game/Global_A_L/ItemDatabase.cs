// Stands in for the game's class ItemDatabase: the asset mapping item ids to item prefabs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public List<Item> Objects = new List<Item>();
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();

    public void Register(Item item)
    {
        if (item == null) return;
        if (!Objects.Contains(item)) Objects.Add(item);
        itemLookup[item.itemID] = item;
    }

    public static bool TryGetItem(ushort itemID, out Item item)
    {
        return Instance.itemLookup.TryGetValue(itemID, out item) && item != null;
    }
}
