// Stands in for the game's class SpiderManager: keeps the live spiders and ticks them each frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class SpiderManager : MonoBehaviour
{
    public static SpiderManager instance;
    public List<Spider> spiders = new List<Spider>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
    }

    public void Register(Spider spider)
    {
        if (spider != null && !spiders.Contains(spider))
            spiders.Add(spider);
    }

    public void Unregister(Spider spider)
    {
        spiders.Remove(spider);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        for (int i = spiders.Count - 1; i >= 0; i--)
        {
            if (spiders[i] == null)
                spiders.RemoveAt(i);
            else
                spiders[i].Tick();
        }
    }
}
