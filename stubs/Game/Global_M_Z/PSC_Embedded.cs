// Stands in for the game's class PSC_Embedded: casts back from a point to test whether it sits embedded in (or clear of) the chosen layers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSC_Embedded : PropSpawnerConstraint, IValidationConstraint
{
    public HelperFunctions.LayerType LayerType;
    public float Deadzone = 0.1f;
    public float RaycastDistance = 2f;
    public bool DesiredResult;
    public string PostSpawnTransformName = string.Empty;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        Vector3 up = spawnData.normal.sqrMagnitude > 0f ? spawnData.normal.normalized : Vector3.up;
        Vector3 from = spawnData.pos + up * (Deadzone + RaycastDistance);
        RaycastHit hit = HelperFunctions.LineCheck(from, spawnData.pos + up * Deadzone, LayerType, 0f, QueryTriggerInteraction.Ignore);
        bool embedded = hit.transform != null;
        return embedded == DesiredResult;
    }
}
