// Stands in for the game's class CitadelAmbience: marks the citadel's ambience volume that the ambience audio fades in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class CitadelAmbience : MonoBehaviour
{
}
