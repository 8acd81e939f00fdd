// Stands in for the game's class PSM_PitonNormal: turns a placed piton to point into the surface it was driven into.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSM_PitonNormal : PropSpawnerMod
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        if (spawnData.normal.sqrMagnitude > 0f)
            spawned.transform.rotation = Quaternion.LookRotation(-spawnData.normal);
    }
}
