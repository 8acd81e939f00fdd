// Stands in for the game's class PSM_NormalOffset: pushes a prop out along the surface normal by a random distance.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSM_NormalOffset : PropSpawnerMod
{
    public float minOffset;
    public float maxOffset;
    public float randomPow = 1f;
    public bool useAngleBasedAdditives;
    public float angleBasedAdditiveUp;
    public float angleBasedAdditiveSide;
    public float angleBasedAdditiveDown;

    public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        float offset = Mathf.Lerp(minOffset, maxOffset, Mathf.Pow(UnityEngine.Random.value, randomPow));
        if (useAngleBasedAdditives)
        {
            float upness = Vector3.Dot(spawnData.normal, Vector3.up);
            offset += upness > 0f ? Mathf.Lerp(angleBasedAdditiveSide, angleBasedAdditiveUp, upness)
                : Mathf.Lerp(angleBasedAdditiveSide, angleBasedAdditiveDown, -upness);
        }
        spawned.transform.position += spawnData.normal * offset;
    }
}
