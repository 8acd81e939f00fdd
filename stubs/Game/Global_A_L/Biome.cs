// Stands in for the game's class Biome: a biome under a map segment, with its kind and owning map.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Biome : MonoBehaviour
{
    public enum BiomeType
    {
        Beach = 0,
        Tropics = 1,
        Alpine = 2,
        Volcano = 3,
        Peak = 4,
        Mesa = 5,
        Roots = 6,
        Desert = 7,
        Gloom = 8,
        Citadel = 9
    }

    public BiomeType biomeType;
    public MapHandler mapHandler;
}
