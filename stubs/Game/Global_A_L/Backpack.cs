// Stands in for the game's class Backpack: the backpack item, into which a character stashes the item in a slot.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Backpack : Item
{
    public List<ItemSlot> storedItems = new List<ItemSlot>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Stash(Character interactor, byte backpackSlotID)
    {
        if (interactor == null || interactor.player == null) return;
        ItemSlot slot = interactor.player.GetItemSlot(backpackSlotID);
        if (slot == null || slot.prefab == null) return;
        storedItems.Add(new ItemSlot { prefab = slot.prefab, data = slot.data });
        slot.prefab = null;
        slot.data = null;
    }
}
