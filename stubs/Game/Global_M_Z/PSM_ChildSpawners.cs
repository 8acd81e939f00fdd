// Stands in for the game's class PSM_ChildSpawners: runs the prop spawners inside a freshly placed prop at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSM_ChildSpawners : PropSpawnerMod
{
    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        foreach (PropSpawner child in spawned.GetComponentsInChildren<PropSpawner>())
            child.ExecuteImmediately();
    }
}
