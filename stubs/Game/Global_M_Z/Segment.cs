// Stands in for the game's enum Segment; only the members the plug-in uses, written from how it uses them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public enum Segment
{
    Beach = 0,
    Tropics = 1,
    Alpine = 2,
    Caldera = 3,
    Volcano = 3,
    TheKiln = 4,
    Kiln = 4,
    Darkness = 4,
    Peak = 5,
    Void = 6,
    VoidBiome = 6,
    VoidSwim = 6,
    SPECIAL_H = 6,
    ENDOFDEMO = 6,
}
