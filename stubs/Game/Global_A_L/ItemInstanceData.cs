// Stands in for the game's class ItemInstanceData: per-instance data of an item (uses left, cooked ...), keyed by a guid.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

[Serializable]
public class ItemInstanceData
{
    public Guid guid;
    public Dictionary<string, float> values = new Dictionary<string, float>();

    public ItemInstanceData()
    {
    }

    public ItemInstanceData(Guid guid)
    {
        this.guid = guid;
    }
}
