// Stands in for the game's class Campfire_Set_Segment: a prop spawner step that points a spawned campfire at the next segment.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Campfire_Set_Segment : PropSpawnerMod
{
    public Segment segment;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        foreach (Campfire campfire in spawned.GetComponentsInChildren<Campfire>(true))
            campfire.advanceToSegment = segment;
    }
}
