// Stands in for the game's class AmbienceSystem: a placed source of ambient sound.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class AmbienceSystem : MonoBehaviour
{
}
