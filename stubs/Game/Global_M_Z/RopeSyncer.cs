// Stands in for the game's class RopeSyncer: sends the rope's segment positions to the other clients.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class RopeSyncer : MonoBehaviour
{
    public Rope rope;
    public RopeSyncData lastData = new RopeSyncData();
}
