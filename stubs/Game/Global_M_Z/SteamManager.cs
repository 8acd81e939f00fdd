// Stands in for the game's class SteamManager; only the members the plug-in uses, written from how it uses them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class SteamManager : MonoBehaviour
{
}
