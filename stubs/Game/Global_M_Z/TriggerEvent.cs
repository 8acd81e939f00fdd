// Stands in for the game's class TriggerEvent: fires a networked event once when the local scout enters its trigger.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

using UnityEngine.Events;

public partial class TriggerEvent : MonoBehaviour
{
    public PhotonView view;
    public UnityEvent onTriggered = new UnityEvent();
    public bool triggered;
    public bool triggerOnce = true;

    public void Awake()
    {
        if (view == null)
            view = GetComponent<PhotonView>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerEnter(Collider other)
    {
        if (triggered && triggerOnce)
            return;
        Character character = other.GetComponentInParent<Character>();
        if (character == null || character != Character.localCharacter)
            return;
        if (view != null && PhotonNetwork.InRoom)
            view.RPC(nameof(RPCA_Trigger), RpcTarget.All);
        else
            RPCA_Trigger();
    }

    [PunRPC]
    public void RPCA_Trigger()
    {
        triggered = true;
        onTriggered.Invoke();
    }
}
