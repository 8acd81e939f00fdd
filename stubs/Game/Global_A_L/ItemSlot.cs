// Stands in for the game's class ItemSlot: one inventory slot, holding an item prefab and its instance data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

[Serializable]
public class ItemSlot
{
    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public bool IsEmpty() => prefab == null;
}
