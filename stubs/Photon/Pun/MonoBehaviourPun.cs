// Stand-in for Photon.Pun.MonoBehaviourPun and MonoBehaviourPunCallbacks: behaviours with a cached photonView, and
// behaviours that register for the client's callbacks while enabled.

namespace Photon.Pun
{
    using System.Collections.Generic;
    using ExitGames.Client.Photon;
    using Photon.Realtime;
    using UnityEngine;

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView pvCache;

        public PhotonView photonView
        {
            get
            {
                if (!pvCache) pvCache = PhotonView.Get(this);
                return pvCache;
            }
        }
    }

    /// <summary>
    /// Unlike PUN's class, this stub does not implement the lobby, web RPC or error-info callback
    /// interfaces, so overrides such as OnJoinedLobby are not available here.
    /// </summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        public virtual void OnConnected() { }
        public virtual void OnConnectedToMaster() { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnFriendListUpdate(List<FriendInfo> friendList) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinRandomFailed(short returnCode, string message) { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }

    /// <summary>A component whose state a PhotonView writes to and reads from a stream.</summary>
    public interface IPunObservable
    {
        void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info);
    }

    /// <summary>The values one observed component sends (when writing) or receives (when reading).</summary>
    public class PhotonStream
    {
        private readonly List<object> values;
        private int next;

        public PhotonStream(bool write, object[] incomingData)
        {
            IsWriting = write;
            values = incomingData == null ? new List<object>() : new List<object>(incomingData);
        }

        public bool IsWriting { get; }
        public bool IsReading => !IsWriting;
        public int Count => values.Count;

        public void SendNext(object obj)
        {
            // In read mode this stub throws, whereas PUN's PhotonStream logs this error and drops
            // the value.
            if (!IsWriting) throw new System.InvalidOperationException("Error: you cannot write/send to a stream that is in read mode.");
            values.Add(obj);
        }

        public object ReceiveNext()
        {
            // In write mode this stub throws, whereas PUN's PhotonStream logs this error and
            // returns null.
            if (IsWriting) throw new System.InvalidOperationException("Error: you cannot read this stream that you are writing!");
            return values[next++];
        }

        public object[] ToArray() => values.ToArray();
    }

    /// <summary>Keeps a transform in step across clients; with one client it only holds what it would send.</summary>
    public class PhotonTransformView : MonoBehaviourPun, IPunObservable
    {
        public bool m_SynchronizePosition = true;
        public bool m_SynchronizeRotation = true;
        public bool m_SynchronizeScale = false;
        public bool m_UseLocal;

        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            Transform target = transform;
            if (stream.IsWriting)
            {
                // PUN's PhotonTransformView also sends a movement direction after the position and
                // moves the transform toward received values over later frames; this stub sends
                // only these values and sets them at once.
                if (m_SynchronizePosition) stream.SendNext(m_UseLocal ? target.localPosition : target.position);
                if (m_SynchronizeRotation) stream.SendNext(m_UseLocal ? target.localRotation : target.rotation);
                if (m_SynchronizeScale) stream.SendNext(target.localScale);
                return;
            }
            if (m_SynchronizePosition)
            {
                var position = (Vector3)stream.ReceiveNext();
                if (m_UseLocal) target.localPosition = position; else target.position = position;
            }
            if (m_SynchronizeRotation)
            {
                var rotation = (Quaternion)stream.ReceiveNext();
                if (m_UseLocal) target.localRotation = rotation; else target.rotation = rotation;
            }
            if (m_SynchronizeScale) target.localScale = (Vector3)stream.ReceiveNext();
        }
    }

    /// <summary>Keeps a rigidbody in step across clients; with one client it only holds what it would send.</summary>
    public class PhotonRigidbodyView : MonoBehaviourPun, IPunObservable
    {
        public bool m_SynchronizeVelocity = true;
        public bool m_SynchronizeAngularVelocity = false;
        public bool m_TeleportEnabled = false;
        public float m_TeleportIfDistanceGreaterThan = 3.0f;

        public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
        {
            Transform target = transform;
            if (stream.IsWriting)
            {
                // The velocity, angular velocity and teleport fields are never read in this stub;
                // PUN's PhotonRigidbodyView sends velocities when they are enabled and moves the
                // body toward received values, teleporting beyond the set distance.
                stream.SendNext(target.position);
                stream.SendNext(target.rotation);
                return;
            }
            target.position = (Vector3)stream.ReceiveNext();
            target.rotation = (Quaternion)stream.ReceiveNext();
        }
    }
}
