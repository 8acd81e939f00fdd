// Stands in for the game's class PSM_SetForwardRotationToNormal: turns a prop's forward axis along the surface normal.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSM_SetForwardRotationToNormal : PropSpawnerMod
{
    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        if (spawnData.normal.sqrMagnitude > 0f)
            spawned.transform.rotation = Quaternion.LookRotation(spawnData.normal);
    }
}
