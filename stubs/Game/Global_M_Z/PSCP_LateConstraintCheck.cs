// Stands in for the game's class PSCP_LateConstraintCheck: runs an ordinary constraint again once the prop is in place.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class PSCP_LateConstraintCheck : PropSpawnerConstraintPost
{
    [SerializeReference]
    public PropSpawnerConstraint Constraint;

    public override bool CheckConstraint(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        return Constraint == null || Constraint.mute || Constraint.CheckConstraint(spawnData);
    }
}
