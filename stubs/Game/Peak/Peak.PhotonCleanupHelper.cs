// Stands in for the game's class Peak.PhotonCleanupHelper: destroys a networked object over the network once its owner has left.
using System;
using UnityEngine;
using Photon.Pun;

namespace Peak
{
    public partial class PhotonCleanupHelper : MonoBehaviour
    {
        public void Update()
        {
            PhotonView view = GetComponent<PhotonView>();
            if (view != null && PhotonNetwork.IsMasterClient && PhotonNetwork.InRoom && view.Owner == null)
                PhotonNetwork.Destroy(gameObject);
        }
    }
}
