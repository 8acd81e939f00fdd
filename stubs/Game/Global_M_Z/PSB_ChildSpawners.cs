// Stands in for the game's class PSB_ChildSpawners: runs the prop spawners inside a kept prop once it has passed every check.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSB_ChildSpawners : PostSpawnBehavior
{
    public override void RunBehavior(GameObject spawned)
    {
        foreach (PropSpawner child in spawned.GetComponentsInChildren<PropSpawner>())
            child.ExecuteImmediately();
    }
}
