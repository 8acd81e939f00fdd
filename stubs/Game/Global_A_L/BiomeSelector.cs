// Stands in for the game's class BiomeSelector: on a biome shell, turns on one of its variant biomes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class BiomeSelector : MonoBehaviour
{
}
