// Stands in for the game's class CharacterData: a scout's state - alive, passed out, held item, climbing, fog.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class CharacterData : MonoBehaviour
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public Item currentItem;
    public ClimbHandle currentClimbHandle;
    public bool isRopeClimbing;
    public Rope heldRope;
    public Condor carrierCondor;
    public bool isInFog;
    public float inWater;
    public Vector2 lookValues;
}
