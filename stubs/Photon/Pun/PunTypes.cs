// Stand-in for Photon.Pun's small types: RPC targets, view options, the PunRPC marker, RPC message info,
// instantiation parameters and the server settings holding the RPC shortcut list.

namespace Photon.Pun
{
    using System;
    using System.Collections.Generic;
    using Photon.Realtime;
    using UnityEngine;

    public enum RpcTarget
    {
        All,
        Others,
        MasterClient,
        AllBuffered,
        OthersBuffered,
        AllViaServer,
        AllBufferedViaServer,
    }

    public enum ViewSynchronization
    {
        Off,
        ReliableDeltaCompressed,
        Unreliable,
        UnreliableOnChange,
    }

    public enum OwnershipOption
    {
        Fixed,
        Takeover,
        Request,
    }

    /// <summary>Marks a method that RPCs may call.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute
    {
    }

    public struct PhotonMessageInfo
    {
        private readonly int timeInt;
        public readonly Player Sender;
        public readonly PhotonView photonView;

        public PhotonMessageInfo(Player player, int timestamp, PhotonView view)
        {
            Sender = player;
            timeInt = timestamp;
            photonView = view;
        }

        public double SentServerTime => (uint)timeInt / 1000.0d;
        public int SentServerTimestamp => timeInt;

        public override string ToString() => string.Format("[PhotonMessageInfo: Sender='{1}' Senttime={0}]", SentServerTime, Sender);
    }

    public struct InstantiateParameters
    {
        public int[] viewIDs;
        public byte objLevelPrefix;
        public object[] data;
        public byte group;
        public Quaternion rotation;
        public Vector3 position;
        public string prefabName;
        public Player creator;
        public int timestamp;

        public InstantiateParameters(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data, byte objLevelPrefix, int[] viewIDs, Player creator, int timestamp)
        {
            this.prefabName = prefabName;
            this.position = position;
            this.rotation = rotation;
            this.group = group;
            this.data = data;
            this.objLevelPrefix = objLevelPrefix;
            this.viewIDs = viewIDs;
            this.creator = creator;
            this.timestamp = timestamp;
        }
    }

    /// <summary>
    /// Unlike PUN's ServerSettings, which is a ScriptableObject asset that also holds the app and
    /// connection settings, this stub is a plain class that carries only the RPC list.
    /// </summary>
    public class ServerSettings
    {
        /// <summary>Method names that RPCs may send as a one-byte index instead of the name.</summary>
        public List<string> RpcList = new List<string>();
    }
}
