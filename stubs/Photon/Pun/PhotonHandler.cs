// Stand-in for Photon.Pun.PhotonHandler: the object that runs the client each frame, dispatching received messages
// while the message queue runs and sending queued operations.

namespace Photon.Pun
{
    using Photon.Realtime;
    using UnityEngine;

    public class PhotonHandler : MonoBehaviour
    {
        private static PhotonHandler instance;

        /// <summary>Milliseconds the connection is kept alive while the application is in the background.</summary>
        public int KeepAliveInBackground = 60000;

        public static PhotonHandler Instance
        {
            get
            {
                if (!instance)
                {
                    var go = new GameObject("PhotonMono");
                    DontDestroyOnLoad(go);
                    instance = go.AddComponent<PhotonHandler>();
                }
                return instance;
            }
        }

        protected void Update() => Dispatch();

        protected void LateUpdate() => PhotonNetwork.NetworkingClient.LoadBalancingPeer.SendOutgoingCommands();

        private static void Dispatch()
        {
            LoadBalancingPeer peer = PhotonNetwork.NetworkingClient.LoadBalancingPeer;
            int waiting = peer.QueuedIncomingCommands;
            for (int i = 0; i < waiting && PhotonNetwork.IsMessageQueueRunning; i++)
                peer.DispatchIncomingCommands();
        }
    }
}
