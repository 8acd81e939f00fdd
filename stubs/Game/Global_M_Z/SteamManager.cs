// Stands in for the game's class SteamManager: starts the Steam API once, tells whether it is up and runs its callbacks each frame.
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
        DontDestroyOnLoad(gameObject);
        initialized = SteamAPI.Init();
    }

    public void Update()
    {
        if (initialized)
            SteamAPI.RunCallbacks();
    }
}
