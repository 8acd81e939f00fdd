// Stands in for the game's class PropSpawner_Sphere: a prop spawner that casts from its centre outwards in random directions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PropSpawner_Sphere : PropSpawner
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override SpawnData GetRandomPoint()
    {
        Vector3 direction = UnityEngine.Random.onUnitSphere;
        Vector3 origin = transform.position;
        RaycastHit hit = HelperFunctions.LineCheck(origin + direction * rayNearCutoff, origin + direction * rayLength, layerType, 0f, QueryTriggerInteraction.Ignore);
        if (hit.transform == null)
            return null;
        return new SpawnData { pos = hit.point, normal = hit.normal, rayDir = direction, hit = hit, spawnerTransform = transform };
    }
}
