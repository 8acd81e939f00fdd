// Stands in for the game's class MapBaker: the list of baked island scenes; an index picks the level to load.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class MapBaker : ScriptableObject
{
    public static string[] levels = { "WilIsland" };

    public static string GetLevel(int index)
    {
        if (levels.Length == 0)
            return "WilIsland";
        return levels[((index % levels.Length) + levels.Length) % levels.Length];
    }
}
