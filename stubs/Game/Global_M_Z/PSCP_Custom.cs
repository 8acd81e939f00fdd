// Stands in for the game's class PSCP_Custom: lets the placed prop's own CustomSpawnCondition components accept or refuse the spot.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSCP_Custom : PropSpawnerConstraintPost
{
    public override bool CheckConstraint(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        foreach (CustomSpawnCondition condition in spawned.GetComponentsInChildren<CustomSpawnCondition>(true))
        {
            if (!condition.CheckCondition(spawnData))
                return false;
        }
        return true;
    }
}
