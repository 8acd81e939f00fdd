// Stands in for the game's class WindHeightEffect: wind that grows with height between two levels.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class WindHeightEffect : MonoBehaviour
{
    public float fromHeight;
    public float toHeight = 100f;

    public float Strength(float height)
    {
        return Mathf.InverseLerp(fromHeight, toHeight, height);
    }
}
