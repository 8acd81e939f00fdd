// Stands in for the game's class PropSpawner_Line: a prop spawner whose points lie along a line across its forward axis.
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
        Vector3 origin = transform.position + transform.right * ((UnityEngine.Random.value - 0.5f) * area.x);
        Vector3 direction = (transform.forward + transform.forward * rayNearCutoff + rayDirectionOffset).normalized;
        RaycastHit hit = HelperFunctions.LineCheck(origin, origin + direction * (rayLength - rayNearCutoff), layerType, 0f, QueryTriggerInteraction.Ignore);
        if (hit.transform == null)
            return null;
        return new SpawnData { pos = hit.point, normal = hit.normal, rayDir = direction, hit = hit, spawnerTransform = transform };
    }
}
