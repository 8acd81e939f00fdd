// Stands in for the game's class EnablingSubstep: a level generation substep that switches its object on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class EnablingSubstep : MonoBehaviour
{
    public void Execute()
    {
        gameObject.SetActive(true);
    }
}
