// Stands in for the game's class LazyGizmo: an editor-only marker drawn in the scene view; it does nothing in play.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class LazyGizmo : MonoBehaviour
{
    public Color color = Color.white;
    public float radius = 0.5f;
}
