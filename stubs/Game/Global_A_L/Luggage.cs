// Stands in for the game's class Luggage: a suitcase spawner that, once opened, spawns its items and turns on what it holds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Luggage : Spawner, IInteractible
{
    public static List<Luggage> ALL_LUGGAGE = new List<Luggage>();

    public string displayName = "Luggage";
    public float timeToOpen = 1f;
    public GameObject activateOnOpen;
    public bool isOpen;

    public bool IsOpen => isOpen;

    protected virtual void OnEnable()
    {
        if (!ALL_LUGGAGE.Contains(this)) ALL_LUGGAGE.Add(this);
    }

    protected virtual void OnDisable()
    {
        ALL_LUGGAGE.Remove(this);
    }

    public virtual bool IsInteractible(Character interactor) => !isOpen;

    public virtual void Interact_CastFinished(Character interactor)
    {
        if (isOpen) return;
        PhotonView view = GetComponent<PhotonView>();
        if (view != null && PhotonNetwork.InRoom) view.RPC(nameof(OpenLuggageRPC), RpcTarget.All, true);
        else OpenLuggageRPC(true);
        GlobalEvents.TriggerLuggageOpened(this, interactor);
    }

    // A closed suitcase spawns nothing; its items come out as it opens.
    public override List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        return isOpen ? base.SpawnItems(spawnSpots) : new List<PhotonView>();
    }

    [PunRPC]
    public virtual void OpenLuggageRPC(bool spawnItems)
    {
        isOpen = true;
        if (activateOnOpen != null) activateOnOpen.SetActive(true);
        if (spawnItems && PhotonNetwork.IsMasterClient) TrySpawnItems();
    }
}
