// Stands in for the game's class RopeSegment: one piece of a rope, climbable, with the angle it may bend.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class RopeSegment : MonoBehaviour
{
    public float angle = 30f;
    public string displayName = "Rope";
    public Rope rope;
}
