// Stands in for the game's class PSC_Normal: keeps points whose surface slope lies between two angles.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSC_Normal : PropSpawnerConstraint
{
    public float minAngle;
    public float maxAngle = 90f;

    public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        float angle = Vector3.Angle(Vector3.up, spawnData.normal);
        return angle >= minAngle && angle <= maxAngle;
    }
}
