// Stands in for the game's class SingleItemSpawner: spawns one networked item of a fixed prefab where it stands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Peak;

public partial class SingleItemSpawner : MonoBehaviour, ISpawner
{
    public GameObject prefab;
    public int playersInRoomRequirement;
    public int belowAscentRequirement = -1;
    public bool isKinematic;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> TrySpawnItems()
    {
        List<PhotonView> views = new List<PhotonView>();
        if (!PhotonNetwork.IsMasterClient || prefab == null)
            return views;
        if (playersInRoomRequirement > (PhotonNetwork.CurrentRoom?.PlayerCount ?? 0))
            return views;
        if (belowAscentRequirement != -1 && Ascents.currentAscent >= belowAscentRequirement)
            return views;
        SpawnedItemTracker tracker = GetComponent<SpawnedItemTracker>();
        if (tracker != null && tracker.HasSpawnHistory)
            return tracker.SpawnFromHistory();
        GameObject spawned = PhotonNetwork.InstantiateItemRoom(prefab.name, transform.position, transform.rotation, true);
        if (spawned == null)
            return views;
        Item item = spawned.GetComponent<Item>();
        if (item != null && isKinematic)
            item.SetKinematicNetworked(true, spawned.transform.position, spawned.transform.rotation);
        PhotonView view = spawned.GetComponent<PhotonView>();
        if (view != null)
            views.Add(view);
        if (tracker != null)
            tracker.TrackSpawnedItems(views);
        return views;
    }
}
