// Stands in for the game's class AnimatedShaderParameters: a global shader value that a day-night profile animates.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

[Serializable]
public class AnimatedShaderParameters
{
    public DayNightManager.ShaderParams parameter;
    public AnimationCurve paramValue = new AnimationCurve();
}
