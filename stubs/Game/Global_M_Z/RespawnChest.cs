// Stands in for the game's class RespawnChest: the scout statue at a camp; opening it brings dead scouts back there, once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class RespawnChest : Luggage
{
    public GameObject skeleton;
    public bool spent;
    public Segment segmentNumber;

    public bool IsSpent
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return spent; }
    }

    public Segment SegmentNumber
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return segmentNumber; }
        set { segmentNumber = value; }
    }

    public string GetInteractionText()
    {
        return LocalizedText.GetText(spent ? "SPENT" : "REVIVE SCOUTS");
    }

    public string GetName()
    {
        return LocalizedText.GetText(displayName);
    }

    public float GetInteractTime(Character interactor)
    {
        return timeToOpen;
    }

    public override void OpenLuggageRPC(bool spawnItems)
    {
        base.OpenLuggageRPC(spawnItems);
        if (!spent && Ascents.canReviveDead)
            RespawnAllPlayersHere();
        spent = true;
    }

    // Every dead scout stands up again at the statue.
    public void RespawnAllPlayersHere()
    {
        foreach (Character character in PlayerHandler.GetAllPlayerCharacters())
        {
            if (character == null || !character.data.dead)
                continue;
            character.data.dead = false;
            character.transform.position = transform.position + transform.forward * 2f;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Break()
    {
        spent = true;
        isOpen = true;
        if (skeleton != null)
            skeleton.SetActive(false);
    }
}
