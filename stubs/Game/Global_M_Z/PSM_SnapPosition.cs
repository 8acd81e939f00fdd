// Stands in for the game's class PSM_SnapPosition: rounds a prop's position to a grid.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSM_SnapPosition : PropSpawnerMod
{
    public float snap = 1f;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        if (snap <= 0f)
            return;
        Vector3 position = spawned.transform.position;
        spawned.transform.position = new Vector3(Mathf.Round(position.x / snap) * snap, Mathf.Round(position.y / snap) * snap, Mathf.Round(position.z / snap) * snap);
    }
}
