// Stands in for the game's static class Peak.Network.NetCode.Session: who hosts the session and which seat this client holds.
using System;
using Photon.Pun;

namespace Peak.Network.NetCode
{
    public static partial class Session
    {
        public static bool IsOffline => PhotonNetwork.OfflineMode || !PhotonNetwork.InRoom;

        public static bool IsHost => IsOffline || PhotonNetwork.IsMasterClient;

        public static int SeatNumber => PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;

        public static int HostId => PhotonNetwork.MasterClient?.ActorNumber ?? SeatNumber;
    }
}
