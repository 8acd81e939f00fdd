// Stands in for the game's class TerrainSplat: paints the terrain's splat map with a brush for the current area.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class TerrainSplat : MonoBehaviour
{
    public Texture2D splatMap;
    public TerrainBrush.BrushType lastBrush;
    public bool generated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        Generate(TerrainBrush.BrushType.Normal);
    }

    // Every brush in the scene of the asked kind paints its area.
    public void Generate(TerrainBrush.BrushType brushType)
    {
        lastBrush = brushType;
        foreach (TerrainBrush brush in UnityEngine.Object.FindObjectsByType<TerrainBrush>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (brush.brushType == brushType)
                brush.painted = true;
        }
        generated = true;
    }
}
