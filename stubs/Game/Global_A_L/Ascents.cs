// Stands in for the game's static class Ascents: the current ascent and the rules it switches on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public static class Ascents
{
    public static int _currentAscent;

    public static int currentAscent
    {
        get => _currentAscent;
        set => _currentAscent = value;
    }

    public static bool isNightCold => _currentAscent >= 4;

    public static float nightColdRate => 0.025f;

    public static bool canReviveDead => _currentAscent < 6;

    public static bool shouldSpawnFlare => _currentAscent < 7;

    public static bool shouldRequireNadir => _currentAscent >= 8;
}
