// Stands in for the game's class MobManager: the list of live mobs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class MobManager : MonoBehaviour
{
    public static MobManager instance;
    public List<Mob> mobs = new List<Mob>();

    public void Awake()
    {
        instance = this;
    }

    public void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }
}
