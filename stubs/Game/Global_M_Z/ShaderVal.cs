// Stands in for the game's class ShaderVal: one global shader value a special-day zone sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

[Serializable]
public partial class ShaderVal
{
    public DayNightManager.ShaderParams parameter;
    public float value;
}
