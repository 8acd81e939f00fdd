// Stands in for the game's class StatueSpawnRandomizationStep: picks, once per generation, which of the statue layouts is used.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class StatueSpawnRandomizationStep : LevelGenStep
{
    public static int statueSpawnOffset;

    public override IEnumerator Execute()
    {
        statueSpawnOffset = UnityEngine.Random.Range(0, 12);
        yield break;
    }

    public override void ExecuteImmediately()
    {
        statueSpawnOffset = UnityEngine.Random.Range(0, 12);
    }
}
