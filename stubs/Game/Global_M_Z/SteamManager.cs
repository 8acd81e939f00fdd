// Stands in for the game's class SteamManager: starts the Steam API once and tells whether it is up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

using Steamworks;

public partial class SteamManager : MonoBehaviour
{
    public static SteamManager instance;
    public static bool initialized;

    public static bool Initialized => initialized;

    public void Awake()
    {
        instance = this;
        initialized = SteamAPI.Init();
    }
}
