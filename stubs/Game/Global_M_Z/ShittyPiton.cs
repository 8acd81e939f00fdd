// Stands in for the game's class ShittyPiton: a piton that cracks while a scout hangs from it and breaks after enough cracks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class ShittyPiton : MonoBehaviour
{
    public ClimbHandle handle;
    public PhotonView view;
    public GameObject crack;
    public GameObject vfx;
    public SFX_Instance[] cracKSFX = Array.Empty<SFX_Instance>();
    public SFX_Instance[] breakSFX = Array.Empty<SFX_Instance>();
    public float totalSecondsOfHang = 10f;
    public int cracksToBreak = 3;
    public float crackScale = 1f;
    public float sinceCrack;
    public float hangTime;
    public int cracks;
    public bool isBreaking;
    public bool disabled;
    public Character hanging;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (view == null)
            view = GetComponent<PhotonView>();
        if (handle == null)
            handle = GetComponent<ClimbHandle>();
        if (handle != null)
        {
            handle.onHangStart += OnHang;
            handle.onHangStop += OnHangStop;
        }
        if (crack != null)
            crack.SetActive(false);
    }

    public void OnHang(Character character)
    {
        hanging = character;
    }

    public void OnHangStop(Character character)
    {
        if (hanging == character)
            hanging = null;
    }

    // Hanging wears the piton down; each share of the total hang time is one crack, the last one breaks it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        sinceCrack += Time.deltaTime;
        if (disabled || isBreaking || hanging == null || view == null || !view.IsMine)
            return;
        hangTime += Time.deltaTime;
        if (hangTime < totalSecondsOfHang / Mathf.Max(1, cracksToBreak) * (cracks + 1))
            return;
        cracks++;
        if (cracks >= cracksToBreak)
            view.RPC(nameof(RPCA_StartBreaking), RpcTarget.All);
        else
            view.RPC(nameof(RPCA_Crack), RpcTarget.All, cracks);
    }

    [PunRPC]
    public void RPCA_Crack(int crackCount)
    {
        cracks = crackCount;
        sinceCrack = 0f;
        if (crack != null)
        {
            crack.SetActive(true);
            crack.transform.localScale = Vector3.one * crackScale * crackCount;
        }
        foreach (SFX_Instance sound in cracKSFX)
        {
            if (sound != null)
                sound.Play(transform.position);
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_StartBreaking()
    {
        isBreaking = true;
        if (vfx != null)
            vfx.SetActive(true);
        RPCA_Break();
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Break()
    {
        disabled = true;
        foreach (SFX_Instance sound in breakSFX)
        {
            if (sound != null)
                sound.Play(transform.position);
        }
        if (handle != null)
            handle.gameObject.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        if (disabled && view != null && PhotonNetwork.IsMasterClient)
            view.RPC(nameof(RPCA_Break), newPlayer);
    }
}
