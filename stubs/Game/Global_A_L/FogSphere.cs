// Stands in for the game's classes FogSphere and FogSphereOrigin: the rising fog sphere and the per-segment origins it moves between.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class FogSphere : MonoBehaviour
{
    public float ENABLE = 1f;
    public float REVEAL_AMOUNT;
    public float currentSize = 500f;
    public Material fogMaterial;
    public float lastSize = -1f;

    private void Update()
    {
        SetSharderVars();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetSharderVars()
    {
        Shader.SetGlobalFloat("FogEnabled", ENABLE);
        Shader.SetGlobalFloat("RevealAmount", REVEAL_AMOUNT);
        if (Mathf.Approximately(lastSize, currentSize)) return;
        lastSize = currentSize;
        Shader.SetGlobalVector("FogCenter", transform.position);
        Shader.SetGlobalFloat("FogSize", currentSize);
    }
}

public class FogSphereOrigin : MonoBehaviour
{
    public float size = 500f;
    public float moveOnHeight;
    public float moveOnForward;
    public bool disableFog;
}
