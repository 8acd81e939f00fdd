// Stand-in for Photon.Realtime's enums and option types: client states, disconnect causes, event receivers, room options.

namespace Photon.Realtime
{
    using ExitGames.Client.Photon;

    public enum ClientState
    {
        PeerCreated,
        Authenticating,
        Authenticated,
        JoiningLobby,
        JoinedLobby,
        DisconnectingFromMasterServer,
        ConnectingToGameServer,
        ConnectedToGameServer,
        Joining,
        Joined,
        Leaving,
        DisconnectingFromGameServer,
        ConnectingToMasterServer,
        Disconnecting,
        Disconnected,
        ConnectedToMasterServer,
        ConnectingToNameServer,
        ConnectedToNameServer,
        DisconnectingFromNameServer,
        ConnectWithFallbackProtocol,
    }

    /// <summary>
    /// Only some of Photon's causes, so the numbers differ too; the real enum also has
    /// InvalidAuthentication, MaxCcuReached and others.
    /// </summary>
    public enum DisconnectCause
    {
        None,
        ExceptionOnConnect,
        Exception,
        ServerTimeout,
        ClientTimeout,
        DisconnectByServerLogic,
        DisconnectByClientLogic,
    }

    public enum ReceiverGroup : byte
    {
        Others = 0,
        All = 1,
        MasterClient = 2,
    }

    /// <summary>
    /// Only four of Photon's caching options; the real enum also has
    /// RemoveFromRoomCacheForActorsLeft among others.
    /// </summary>
    public enum EventCaching : byte
    {
        DoNotCache = 0,
        AddToRoomCache = 4,
        AddToRoomCacheGlobal = 5,
        RemoveFromRoomCache = 6,
    }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();

        public EventCaching CachingOption;
        public byte InterestGroup;
        public int[] TargetActors;
        public ReceiverGroup Receivers;
    }

    public class RoomOptions
    {
        public bool IsVisible = true;
        public bool IsOpen = true;
        public int MaxPlayers;
        public int PlayerTtl;
        public int EmptyRoomTtl;
        public bool CleanupCacheOnLeave = true;
        public Hashtable CustomRoomProperties;
        public string[] CustomRoomPropertiesForLobby = new string[0];
        public bool PublishUserId;
        public bool DeleteNullProperties;
        public bool BroadcastPropsChangeToAll = true;
    }

    /// <summary>
    /// Has a name only; Photon's TypedLobby also carries a LobbyType.
    /// </summary>
    public class TypedLobby
    {
        public static readonly TypedLobby Default = new TypedLobby();

        public string Name = string.Empty;
    }

    public class FriendInfo
    {
        public string UserId;
        public bool IsOnline;
        public string Room;
        public bool IsInRoom => IsOnline && !string.IsNullOrEmpty(Room);
    }

    public static class ErrorCode
    {
        public const short Ok = 0;
        public const short OperationNotAllowedInCurrentState = -3;
        public const short GameFull = 32765;
        public const short GameClosed = 32764;
        public const short NoRandomMatchFound = 32760;
        public const short GameDoesNotExist = 32758;
        public const short GameIdAlreadyExists = 32766;
    }
}
