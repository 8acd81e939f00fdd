// Stands in for the game's class PSC_SameTypeDistance: keeps points far enough from props the same spawner (or every spawner) already placed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSC_SameTypeDistance : PropSpawnerConstraint
{
    public float minDistance = 5f;
    public bool findAllSpawners;
    public Vector3 axisMultipliers = Vector3.one;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        IEnumerable<PropSpawner> spawners = findAllSpawners
            ? UnityEngine.Object.FindObjectsByType<PropSpawner>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
            : new[] { spawnData.spawnerTransform != null ? spawnData.spawnerTransform.GetComponent<PropSpawner>() : null };
        foreach (PropSpawner spawner in spawners)
        {
            if (spawner == null)
                continue;
            foreach (GameObject placed in spawner.SpawnedProps)
            {
                if (placed == null)
                    continue;
                Vector3 offset = Vector3.Scale(placed.transform.position - spawnData.pos, axisMultipliers);
                if (offset.magnitude < minDistance)
                    return false;
            }
        }
        return true;
    }
}
