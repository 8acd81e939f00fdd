// Stands in for the game's class PSC_VolumeLight: keeps points whose baked light falls inside a range.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSC_VolumeLight : PropSpawnerConstraint
{
    public Vector2 minMax = new Vector2(0f, 1f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        LightVolume volume = LightVolume.Instance();
        float light = volume != null ? volume.SamplePosition(spawnData.pos).a : 1f;
        return light > minMax.x && light < minMax.y;
    }
}
