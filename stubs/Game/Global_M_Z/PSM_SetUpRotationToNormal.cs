// Stands in for the game's class PSM_SetUpRotationToNormal: tilts a prop's up axis some random way towards the surface normal.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSM_SetUpRotationToNormal : PropSpawnerMod
{
    public float minEffect = 1f;
    public float maxEffect = 1f;
    public float randomPow = 1f;
    public bool flipNormal;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        Vector3 normal = flipNormal ? -spawnData.normal : spawnData.normal;
        float effect = Mathf.Lerp(minEffect, maxEffect, Mathf.Pow(UnityEngine.Random.value, randomPow));
        Vector3 up = Vector3.Slerp(spawned.transform.up, normal, effect);
        spawned.transform.rotation = Quaternion.FromToRotation(spawned.transform.up, up) * spawned.transform.rotation;
    }
}
