// Stands in for the game's class ItemComponent: a behaviour that belongs to an item.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public abstract class ItemComponent : MonoBehaviour
{
    public Item item;

    protected virtual void Awake()
    {
        if (item == null) item = GetComponent<Item>();
    }
}
