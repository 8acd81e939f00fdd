// Stands in for the game's class ShaderParameters: one global shader float a day-night profile sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

[Serializable]
public partial class ShaderParameters
{
    public DayNightManager.ShaderParams parameter;
    public float paramValue;
}
