// Stands in for the game's class PropSpawnerMod: a step that changes each prop a PropSpawner places.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public abstract partial class PropSpawnerMod
{
    public bool mute;

    public virtual void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
    {
    }
}
