// Stands in for the game's class AmbienceManager: owns the skybox material, the fog limit and the ambient light.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class AmbienceManager : MonoBehaviour
{
    public static AmbienceManager instance;

    public Material skyboxMaterial;
    public float maxFog = 1f;
    public Color ambientLight = Color.gray;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (skyboxMaterial != null) RenderSettings.skybox = skyboxMaterial;
        RenderSettings.ambientLight = ambientLight;
    }
}
