// Stands in for the game's class CharacterBackpackHandler: the worn backpack, into which a scout stashes an item.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class CharacterBackpackHandler : MonoBehaviour
{
    public List<ItemSlot> backpackSlots = new List<ItemSlot>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StashInBackpack(Character interactor, byte backpackSlotID)
    {
        if (interactor == null || interactor.player == null) return;
        if (!interactor.refs.items.currentSelectedSlot.IsSome) return;
        ItemSlot slot = interactor.player.GetItemSlot(interactor.refs.items.currentSelectedSlot.Value);
        if (slot == null || slot.prefab == null) return;
        while (backpackSlots.Count <= backpackSlotID) backpackSlots.Add(new ItemSlot());
        backpackSlots[backpackSlotID] = new ItemSlot { prefab = slot.prefab, data = slot.data };
        slot.prefab = null;
        slot.data = null;
    }
}
