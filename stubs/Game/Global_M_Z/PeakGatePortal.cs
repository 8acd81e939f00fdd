// Stands in for the game's class PeakGatePortal: the gate out of the dark area; a finished cast warps everyone on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

using UnityEngine.Rendering;

public partial class PeakGatePortal : MonoBehaviour, IInteractible
{
    public Volume warpPost;
    public Volume warpPost2;
    public SFX_Instance teleportInstance;
    public float interactTime = 3f;
    public Character castingCharacter;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor)
    {
        return enabled && interactor != null && !interactor.data.dead;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetInteractionText()
    {
        return LocalizedText.GetText("ENTER");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetName()
    {
        return LocalizedText.GetText("PORTAL");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public float GetInteractTime(Character interactor)
    {
        return interactTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact_CastFinished(Character interactor)
    {
        if (teleportInstance != null)
            teleportInstance.Play(transform.position);
        CancelCast(interactor);
        if (PhotonNetwork.IsMasterClient)
            MapHandler.JumpToSegment(Segment.Peak);
    }

    public void CancelCast(Character interactor)
    {
        if (castingCharacter == interactor)
            castingCharacter = null;
    }
}
