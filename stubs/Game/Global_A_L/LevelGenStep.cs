// Stands in for the game's class LevelGenStep: one step of level generation, run over frames or at once, and clearable.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public abstract class LevelGenStep : MonoBehaviour
{
    public virtual IEnumerator Execute()
    {
        ExecuteImmediately();
        yield break;
    }

    public virtual void ExecuteImmediately()
    {
        IEnumerator steps = Execute();
        while (steps.MoveNext())
        {
        }
    }

    public virtual void Clear()
    {
    }
}
