// Stands in for the game's class PropSpawner_Line: a prop spawner whose points lie along its forward axis.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PropSpawner_Line : PropSpawner
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override SpawnData GetRandomPoint()
    {
        Vector3 origin = transform.position + transform.forward * (UnityEngine.Random.value * area.x);
        Vector3 direction = (-transform.up + rayDirectionOffset).normalized;
        RaycastHit hit = HelperFunctions.LineCheck(origin + direction * rayNearCutoff, origin + direction * rayLength, layerType, 0f, QueryTriggerInteraction.Ignore);
        if (hit.transform == null)
            return null;
        return new SpawnData { pos = hit.point, normal = hit.normal, rayDir = direction, hit = hit, spawnerTransform = transform };
    }
}
