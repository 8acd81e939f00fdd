// Stands in for the game's class Interaction: the local player's interaction probe and its reach.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Interaction : MonoBehaviour
{
    public static Interaction instance;

    public float distance = 4f;
    public IInteractible currentHovered;

    private void Awake()
    {
        instance = this;
    }
}
