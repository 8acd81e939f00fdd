// Stands in for the game's class CompassPointer: the compass item's needle, kept pointing north in the compass's plane.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class CompassPointer : MonoBehaviour
{
    public Transform needle;
    public Vector3 north = Vector3.forward;

    private void Update()
    {
        UpdateHeading();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateHeading()
    {
        if (needle == null) return;
        Vector3 up = transform.up;
        Vector3 heading = Vector3.ProjectOnPlane(north, up);
        needle.rotation = Quaternion.LookRotation(heading, up);
    }
}
