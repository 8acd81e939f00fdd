// Stands in for the game's class RopeClimbingAPI: lets scouts grab and climb along a rope.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class RopeClimbingAPI : MonoBehaviour
{
    public Rope rope;
}
