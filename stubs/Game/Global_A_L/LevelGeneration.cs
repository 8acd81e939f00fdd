// Stands in for the game's class LevelGeneration: on the map, holds the seed the level's generation steps run from.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class LevelGeneration : MonoBehaviour
{
    public int seed;
    public bool randomizeSeed = true;

    public void Generate()
    {
        if (randomizeSeed) seed = UnityEngine.Random.Range(0, int.MaxValue);
        UnityEngine.Random.InitState(seed);
        foreach (LevelGenStep step in GetComponentsInChildren<LevelGenStep>(true)) step.ExecuteImmediately();
    }
}
