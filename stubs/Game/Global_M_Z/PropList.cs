// Stands in for the game's prop list asset: a named set of prop prefabs a PropSpawner can draw from instead of its own.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PropList : ScriptableObject
{
    public GameObject[] gameObjects = Array.Empty<GameObject>();
}
