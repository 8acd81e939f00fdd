// Stands in for the game's class RavenPerch: a spot where ravens land; it can host ambience ravens and the voice-stealing ones.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class RavenPerch : MonoBehaviour
{
    public bool CanSpawnVoiceStealRavens = true;
    public GameObject ravenPrefab;
    public GameObject spawnedRaven;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnAmbienceRaven()
    {
        if (spawnedRaven != null || ravenPrefab == null)
            return;
        spawnedRaven = PhotonNetwork.InstantiateRoomObject(ravenPrefab.name, transform.position, transform.rotation);
    }

    public void DismissRaven()
    {
        if (spawnedRaven != null)
            PhotonNetwork.Destroy(spawnedRaven);
        spawnedRaven = null;
    }
}
