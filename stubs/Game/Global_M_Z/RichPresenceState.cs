// Stands in for the game's enum RichPresenceState; only the members the plug-in uses, written from how it uses them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public enum RichPresenceState
{
    Menu,
    Airport,
    Beach,
    Tropics,
    Roots,
    Alpine,
    Mesa,
    Caldera,
    Volcano,
    Citadel,
    Gloom,
    Peak,
}
