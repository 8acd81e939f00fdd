// Stands in for the game's class PeakSequence: the helicopter rescue at the summit, counting down once a flare is lit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class PeakSequence : MonoBehaviour
{
    public PhotonView view;
    public bool started;
    public float timeLeft = 60f;

    public void Awake()
    {
        if (view == null)
            view = GetComponent<PhotonView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (!started)
            return;
        timeLeft -= Time.deltaTime;
        if (timeLeft < 0f)
            timeLeft = 0f;
    }
}
