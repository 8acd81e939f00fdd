// Stands in for the game's class TerrainBrush: an area of terrain paint that TerrainSplat applies for one brush kind.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class TerrainBrush : MonoBehaviour
{
    public enum BrushType
    {
        Normal,
        Peak
    }

    public BrushType brushType;
    public bool painted;
}
