// Stands in for the game's class PostSpawnBehavior: work a PropSpawner runs on each prop it keeps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public abstract partial class PostSpawnBehavior
{
    public bool mute;

    public virtual void RunBehavior(GameObject spawned)
    {
    }
}
