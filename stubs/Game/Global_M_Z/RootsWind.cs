// Stands in for the game's class RootsWind: the gusts that blow through the roots biome on a timer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class RootsWind : MonoBehaviour
{
    public static RootsWind instance;
    public bool windActive;
    public float onTime = 10f;
    public float offTime = 30f;
    public float timer;

    public void Awake()
    {
        instance = this;
    }

    public void Update()
    {
        timer += Time.deltaTime;
        if (timer < (windActive ? onTime : offTime))
            return;
        timer = 0f;
        windActive = !windActive;
    }
}
