// Stands in for the game's class PSC_Height: keeps points whose height lies between two bounds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSC_Height : PropSpawnerConstraint
{
    public float minHeight = float.MinValue;
    public float maxHeight = float.MaxValue;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        return spawnData.pos.y > minHeight && spawnData.pos.y < maxHeight;
    }
}
