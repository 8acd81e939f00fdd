// Stands in for the game's class MainCamera: the player's camera.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    public Camera cam;

    public void Awake()
    {
        instance = this;
        if (cam == null)
            cam = GetComponent<Camera>();
    }
}
