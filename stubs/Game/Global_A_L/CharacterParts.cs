// Stands in for the game's character parts CharacterClimbing, CharacterRopeHandling and CharacterAnimations.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class CharacterClimbing : MonoBehaviour
{
    public Character character;

    public void CancelHandle(bool notify)
    {
        if (character == null) return;
        ClimbHandle handle = character.data.currentClimbHandle;
        character.data.currentClimbHandle = null;
        if (notify && handle != null && handle.hanger == character) handle.RPCA_UnHang(character.photonView);
    }
}

public class CharacterRopeHandling : MonoBehaviour
{
    public Character character;

    public void Stop()
    {
        StopRopeClimbingRpc(true);
    }

    [PunRPC]
    public void StopRopeClimbingRpc(bool fromLocal)
    {
        if (character == null) return;
        Rope rope = character.data.heldRope;
        if (rope != null) rope.charactersClimbing.Remove(character);
        character.data.heldRope = null;
        character.data.isRopeClimbing = false;
    }
}

public class CharacterAnimations : MonoBehaviour
{
    public StormAudio stormAudio;
}
