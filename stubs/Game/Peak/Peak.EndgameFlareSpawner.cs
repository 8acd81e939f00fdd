// Stands in for the game's class Peak.EndgameFlareSpawner: puts the rescue flare in the summit's box when the run can end with one.
using System;
using UnityEngine;
using Photon.Pun;

namespace Peak
{
    public partial class EndgameFlareSpawner : MonoBehaviour
    {
        public GameObject flarePrefab;
        public bool spawned;

        public void Start()
        {
            if (spawned || flarePrefab == null || !Ascents.shouldSpawnFlare || !PhotonNetwork.IsMasterClient)
                return;
            spawned = true;
            PhotonNetwork.InstantiateItemRoom(flarePrefab.name, transform.position, transform.rotation, true);
        }
    }
}
