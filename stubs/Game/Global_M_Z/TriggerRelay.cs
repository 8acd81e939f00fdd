// Stands in for the game's class TriggerRelay: passes trigger contacts of its collider on over the network view next to it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class TriggerRelay : MonoBehaviour
{
    public PhotonView view;

    public void Awake()
    {
        if (view == null)
            view = GetComponent<PhotonView>();
    }
}
