// Stands in for the game's class WaterFallConfig: a waterfall between a ray start and end, placed only where its ray lands, ending on a rock.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class WaterFallConfig : CustomSpawnCondition
{
    public Transform rayStart;
    public Transform rayEnd;
    public Transform endRock;
    public MeshRenderer mesh;

    public override bool CheckCondition(PropSpawner.SpawnData data)
    {
        if (rayStart == null || rayEnd == null)
            return true;
        RaycastHit hit = HelperFunctions.LineCheck(rayStart.position, rayEnd.position, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
        if (hit.transform == null)
            return false;
        if (endRock != null)
            endRock.position = hit.point;
        return true;
    }
}
