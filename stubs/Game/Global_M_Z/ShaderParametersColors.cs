// Stands in for the game's class ShaderParametersColors: one global shader colour a day-night profile sets.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

[Serializable]
public partial class ShaderParametersColors
{
    public DayNightManager.ShaderParams parameter;
    public Color paramValue;
}
