// Stands in for the game's class SpawnEntry: one weighted prefab in a SpawnList.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Peak;

[Serializable]
public partial class SpawnEntry
{
    public GameObject prefab;
    public int weight = 1;
    public float percentageOdds;
}
