// Stands in for the game's class Peak.EndgameFlareSpawner; only the members the plug-in uses, written from how it uses them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

namespace Peak
{
    public partial class EndgameFlareSpawner : MonoBehaviour
    {
    }
}
