// Stands in for the game's class CharacterSyncer: sends a scout's pose to the other clients.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class CharacterSyncer : MonoBehaviour
{
}
