// Stands in for the game's class CustomSpawnCondition: a component that decides whether a prop may spawn at a spot.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class CustomSpawnCondition : MonoBehaviour
{
    public virtual bool CheckCondition(PropSpawner.SpawnData data) => true;
}
