// Stands in for the game's class PSC_Perlin: keeps points where Perlin noise over the ground plane falls inside a range.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSC_Perlin : PropSpawnerConstraint
{
    public float perlinSize = 1f;
    public float perlinOffset;
    public Vector2 minMax = new Vector2(0.5f, 1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        float noise = Mathf.PerlinNoise((spawnData.pos.x + 500f) * perlinSize * 0.1f + perlinOffset,
            (spawnData.pos.z + 500f) * perlinSize * 0.1f + perlinOffset);
        return noise > minMax.x && noise < minMax.y;
    }
}
