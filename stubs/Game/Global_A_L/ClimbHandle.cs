// Stands in for the game's class ClimbHandle: a handle (piton, mounted tool) a scout can hang from.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class ClimbHandle : MonoBehaviour
{
    public PhotonView view;
    public bool isPickaxe;
    public Character hanger;
    public Action<Character> onHangStart;
    public Action<Character> onHangStop;

    private void Awake()
    {
        if (view == null) view = GetComponent<PhotonView>();
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Hang(PhotonView characterView)
    {
        Character character = characterView != null ? characterView.GetComponent<Character>() : null;
        if (character == null || hanger != null) return;
        hanger = character;
        character.data.currentClimbHandle = this;
        onHangStart?.Invoke(character);
    }

    [PunRPC]
    public void RPCA_UnHang(PhotonView characterView)
    {
        Character character = characterView != null ? characterView.GetComponent<Character>() : hanger;
        if (hanger == null) return;
        Character previous = hanger;
        hanger = null;
        if (previous.data.currentClimbHandle == this) previous.data.currentClimbHandle = null;
        onHangStop?.Invoke(character != null ? character : previous);
    }
}
