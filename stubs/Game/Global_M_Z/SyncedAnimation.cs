// Stands in for the game's class SyncedAnimation: keeps an animator's time the same on every client.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class SyncedAnimation : MonoBehaviour
{
    public PhotonView view;
    public Animator animator;
    public float time;

    public void Awake()
    {
        if (view == null)
            view = GetComponent<PhotonView>();
        if (animator == null)
            animator = GetComponent<Animator>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        time = (float)PhotonNetwork.Time;
    }
}
