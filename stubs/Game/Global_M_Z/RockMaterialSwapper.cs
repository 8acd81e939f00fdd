// Stands in for the game's class RockMaterialSwapper: gives every rock renderer under its parents the biome's rock material.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class RockMaterialSwapper : MonoBehaviour
{
    public Transform[] parents = Array.Empty<Transform>();
    public Material mat;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (mat == null)
            return;
        foreach (Transform parent in parents)
        {
            if (parent == null)
                continue;
            foreach (Renderer renderer in parent.GetComponentsInChildren<Renderer>(true))
                renderer.sharedMaterial = mat;
        }
    }
}
