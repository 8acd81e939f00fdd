// Stands in for the game's class PropSpawnerConstraint: a test a candidate point must pass before a prop is placed there.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public abstract partial class PropSpawnerConstraint
{
    public bool mute;

    public virtual bool CheckConstraint(PropSpawner.SpawnData spawnData)
    {
        return true;
    }
}
