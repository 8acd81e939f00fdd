// Stands in for the game's class VariantObject: one of a group of alternative objects; the selector keeps one per group by weight.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class VariantObject : MonoBehaviour
{
    public int group;
    public float spawnChance = 1f;
}
