// Stands in for the game's class SpawnConnectingBridge: spawns the vines that connect tree platforms, under one shared parent.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class SpawnConnectingBridge : MonoBehaviour
{
    public static Transform parent;
}
