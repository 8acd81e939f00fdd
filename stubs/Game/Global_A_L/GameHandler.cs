// Stands in for the game's class GameHandler: the game's services and whether the island is loaded.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class GameHandler : MonoBehaviour
{
    public static readonly Dictionary<Type, object> services = new Dictionary<Type, object>();

    public static bool IsOnIsland => Singleton<MapHandler>.Instance != null;

    public static T GetService<T>() where T : class
    {
        if (!services.TryGetValue(typeof(T), out object service))
        {
            service = Activator.CreateInstance(typeof(T), true);
            services[typeof(T)] = service;
        }
        return (T)service;
    }
}
