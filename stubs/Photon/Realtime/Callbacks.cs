// Stand-in for Photon.Realtime's callback interfaces, which a client calls on every registered target.

namespace Photon.Realtime
{
    using System.Collections.Generic;
    using ExitGames.Client.Photon;

    /// <summary>
    /// Declares three members only; Photon's IConnectionCallbacks also has OnRegionListReceived,
    /// OnCustomAuthenticationResponse and OnCustomAuthenticationFailed.
    /// </summary>
    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
    }

    public interface IMatchmakingCallbacks
    {
        void OnFriendListUpdate(List<FriendInfo> friendList);
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }
}
