// Stands in for the game's class AscentData: the asset listing the ascents (difficulty levels) with their titles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class AscentData : SingletonAsset<AscentData>
{
    [Serializable]
    public class AscentInstanceData
    {
        public string title;
        public string localizedTitle;
        public string description;
    }

    public List<AscentInstanceData> ascents = DefaultAscents();

    // The ascent ladder, indexed by ascent + 2: the tenderfoot run (-2), the tutorial (-1), the
    // plain peak (0), then ascents 1..7.
    private static List<AscentInstanceData> DefaultAscents()
    {
        string[] titles = { "TENDERFOOT", "TUTORIAL", "SUMMIT", "ASCENT 1", "ASCENT 2", "ASCENT 3", "ASCENT 4", "ASCENT 5", "ASCENT 6", "ASCENT 7" };
        List<AscentInstanceData> list = new List<AscentInstanceData>();
        foreach (string title in titles)
            list.Add(new AscentInstanceData { title = title, localizedTitle = title, description = string.Empty });
        return list;
    }
}
