// Stands in for the game's class PropSpawnerConstraintPost: a test run on a prop after it is placed; a failing prop is removed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public abstract partial class PropSpawnerConstraintPost
{
    public bool mute;

    public virtual bool CheckConstraint(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
        return true;
    }
}
