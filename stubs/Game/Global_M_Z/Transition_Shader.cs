// Stands in for the game's class Transition_Shader: gives its renderer its own copy of the transition material.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class Transition_Shader : MonoBehaviour
{
    public Renderer rend;
    public Material mat;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (rend == null)
            rend = GetComponent<Renderer>();
        if (rend != null)
            mat = rend.material;
    }
}
