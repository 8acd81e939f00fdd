// Stands in for the game's class DisableIfWindActive: hides its objects while a wind zone around the observed scout blows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class DisableIfWindActive : MonoBehaviour
{
    public GameObject[] objectsToDisable = Array.Empty<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        bool windy = WindChillZone.instance != null && WindChillZone.instance.windActive;
        foreach (GameObject target in objectsToDisable)
            if (target != null && target.activeSelf == windy) target.SetActive(!windy);
    }
}
