// Stands in for the game's class Bodypart: one collider-bearing part of a character's ragdoll.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Bodypart : MonoBehaviour
{
    public Character character;
}
