// Stands in for the game's class Flare: the flare item; lit at the summit it calls the rescue helicopter, unless the ascent requires the Nadir first.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Flare : MonoBehaviour
{
    public Item item;
    public bool lit;
    public bool triggeredHelicopter;

    private void Awake()
    {
        if (item == null) item = GetComponent<Item>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!lit || triggeredHelicopter) return;
        if (!Singleton<MountainProgressHandler>.Instance.IsAtPeak(transform.position)) return;
        if (Ascents.shouldRequireNadir) return;
        TriggerHelicopter();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerHelicopter()
    {
        triggeredHelicopter = true;
    }
}
