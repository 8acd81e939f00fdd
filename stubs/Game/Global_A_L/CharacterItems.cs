// Stands in for the game's class CharacterItems: which inventory slot a scout holds, equipping and dropping.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class CharacterItems : MonoBehaviour
{
    public Character character;
    public PhotonView photonView;
    public Optionable<byte> currentSelectedSlot;
    public float throwChargeLevel;
    public readonly List<Item> pocketItems = new List<Item>();

    private void Awake()
    {
        if (photonView == null) photonView = GetComponent<PhotonView>();
        if (character == null) character = GetComponent<Character>();
    }

    private void Update()
    {
        UpdatePocketBehaviors();
    }

    // Items kept in the pockets follow their holder.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePocketBehaviors()
    {
        for (int index = pocketItems.Count - 1; index >= 0; index--)
        {
            Item item = pocketItems[index];
            if (item == null) pocketItems.RemoveAt(index);
            else if (item.itemState == ItemState.InBackpack) item.transform.position = character.Center;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EquipSlot(Optionable<byte> slotID)
    {
        currentSelectedSlot = slotID;
        if (character == null) return;
        Item held = character.data.currentItem;
        if (held != null) held.SetState(ItemState.InBackpack, character);
        character.data.currentItem = null;
        if (!slotID.IsSome || character.player == null) return;
        ItemSlot slot = character.player.GetItemSlot(slotID.Value);
        if (slot == null || slot.prefab == null) return;
        Item item = Instantiate(slot.prefab, character.Center, Quaternion.identity);
        item.data = slot.data;
        item.SetState(ItemState.Held, character);
        character.data.currentItem = item;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropAllItems(bool includeBackpack)
    {
        if (character == null || character.player == null) return;
        for (byte slotID = 0; slotID < character.player.itemSlots.Length; slotID++)
        {
            ItemSlot slot = character.player.GetItemSlot(slotID);
            if (slot == null || slot.prefab == null) continue;
            if (!includeBackpack && slot.prefab is Backpack) continue;
            DropItemRpc(0f, slotID, character.Center, Vector3.zero, Quaternion.identity, slot.data, true);
        }
    }

    [PunRPC]
    public void DropItemRpc(float throwCharge, byte slotID, Vector3 spawnPos, Vector3 velocity, Quaternion rotation, ItemInstanceData itemInstanceData, bool fromDropAll)
    {
        if (character == null || character.player == null) return;
        ItemSlot slot = character.player.GetItemSlot(slotID);
        if (slot == null || slot.prefab == null) return;
        Item dropped = Instantiate(slot.prefab, spawnPos, rotation);
        dropped.data = itemInstanceData;
        dropped.SetState(ItemState.Ground, null);
        if (dropped.rig != null) dropped.rig.linearVelocity = velocity * (1f + throwCharge);
        if (character.data.currentItem != null && currentSelectedSlot.IsSome && currentSelectedSlot.Value == slotID)
        {
            Destroy(character.data.currentItem.gameObject);
            character.data.currentItem = null;
        }
        slot.prefab = null;
        slot.data = null;
    }
}
