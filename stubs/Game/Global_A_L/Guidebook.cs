// Stands in for the game's class Guidebook: the guidebook item, whose biome pages only show while the next campfire leads to that biome.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Guidebook : MonoBehaviour
{
    public bool requireBiomeType;
    public Biome.BiomeType requiredBiome;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GuidebookPageValid(Vector3 position)
    {
        if (!requireBiomeType) return true;
        if (Campfire.GetClosestCampfireNextBiome(position) != requiredBiome) return false;
        return true;
    }
}
