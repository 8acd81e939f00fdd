// Stands in for the game's class BakedVolumeLight: a light that the light volume bakes into its 3D light map.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class BakedVolumeLight : MonoBehaviour
{
    public enum LightModes
    {
        Point,
        Spot
    }

    public LightModes mode;
    public Color color = Color.white;
    public float intensity = 1f;
    public float radius = 10f;
    public float falloff = 1f;
    public float coneFalloff = 1f;
    public float coneSize = 45f;
}
