// Stands in for the game's class FogConfig: a fog setting an active storm makes the global fog.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class FogConfig : MonoBehaviour
{
    public static FogConfig currentFog;

    public float fogDensity = 0.02f;
    public Color fogColor = Color.gray;
    public float blend = 1f;

    private void OnEnable()
    {
        SetFog();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFog()
    {
        currentFog = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (currentFog != this) return;
        RenderSettings.fogDensity = fogDensity;
        RenderSettings.fogColor = fogColor;
        Shader.SetGlobalFloat("WeatherBlend", blend);
    }
}
