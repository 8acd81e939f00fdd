// Stands in for the game's class PSM_SpecificRotation: gives a prop a fixed rotation.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSM_SpecificRotation : PropSpawnerMod
{
    public Vector3 rotation;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        spawned.transform.rotation = Quaternion.Euler(rotation);
    }
}
