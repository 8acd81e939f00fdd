// Stand-in for Steamworks.NET's identifiers, result codes and lobby callback structures.
using System;

namespace Steamworks
{
    public struct CSteamID : IEquatable<CSteamID>, IComparable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();

        public ulong m_SteamID;

        public CSteamID(ulong ulSteamID) { m_SteamID = ulSteamID; }

        /// <summary>
        /// Any nonzero ID counts as valid here, whereas Steamworks.NET's IsValid also checks the
        /// account type, universe and instance held in the ID.
        /// </summary>
        public bool IsValid() => m_SteamID != 0;
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object other) => other is CSteamID id && Equals(id);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public int CompareTo(CSteamID other) => m_SteamID.CompareTo(other.m_SteamID);
        public static bool operator ==(CSteamID x, CSteamID y) => x.m_SteamID == y.m_SteamID;
        public static bool operator !=(CSteamID x, CSteamID y) => x.m_SteamID != y.m_SteamID;
        public static explicit operator CSteamID(ulong value) => new CSteamID(value);
        public static explicit operator ulong(CSteamID that) => that.m_SteamID;
        public override string ToString() => m_SteamID.ToString();
    }

    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);

        public ulong m_SteamAPICall;

        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }

        public bool Equals(SteamAPICall_t other) => m_SteamAPICall == other.m_SteamAPICall;
        public override bool Equals(object other) => other is SteamAPICall_t call && Equals(call);
        public override int GetHashCode() => m_SteamAPICall.GetHashCode();
        public static bool operator ==(SteamAPICall_t x, SteamAPICall_t y) => x.m_SteamAPICall == y.m_SteamAPICall;
        public static bool operator !=(SteamAPICall_t x, SteamAPICall_t y) => x.m_SteamAPICall != y.m_SteamAPICall;
        public override string ToString() => m_SteamAPICall.ToString();
    }

    /// <summary>
    /// Only a few of Steam's result codes are defined here, with their real values.
    /// </summary>
    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1,
        k_EResultFail = 2,
        k_EResultNoConnection = 3,
        k_EResultLimitExceeded = 25,
    }

    public enum ELobbyType
    {
        k_ELobbyTypePrivate = 0,
        k_ELobbyTypeFriendsOnly = 1,
        k_ELobbyTypePublic = 2,
        k_ELobbyTypeInvisible = 3,
    }

    public enum EChatRoomEnterResponse
    {
        k_EChatRoomEnterResponseSuccess = 1,
        k_EChatRoomEnterResponseDoesntExist = 2,
        k_EChatRoomEnterResponseNotAllowed = 3,
        k_EChatRoomEnterResponseFull = 4,
        k_EChatRoomEnterResponseError = 5,
    }

    /// <summary>
    /// Steam defines many more entry types, such as typing and emote entries; only these two exist
    /// here.
    /// </summary>
    public enum EChatEntryType
    {
        k_EChatEntryTypeInvalid = 0,
        k_EChatEntryTypeChatMsg = 1,
    }

    [Flags]
    public enum EChatMemberStateChange
    {
        k_EChatMemberStateChangeEntered = 0x0001,
        k_EChatMemberStateChangeLeft = 0x0002,
        k_EChatMemberStateChangeDisconnected = 0x0004,
        k_EChatMemberStateChangeKicked = 0x0008,
        k_EChatMemberStateChangeBanned = 0x0010,
    }

    public struct LobbyCreated_t
    {
        public EResult m_eResult;
        public ulong m_ulSteamIDLobby;
    }

    public struct LobbyEnter_t
    {
        public ulong m_ulSteamIDLobby;
        public uint m_rgfChatPermissions;
        public bool m_bLocked;
        public uint m_EChatRoomEnterResponse;
    }

    public struct LobbyDataUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDMember;
        public byte m_bSuccess;
    }

    public struct LobbyChatUpdate_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUserChanged;
        public ulong m_ulSteamIDMakingChange;
        public uint m_rgfChatMemberStateChange;
    }

    public struct LobbyChatMsg_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUser;
        public byte m_eChatEntryType;
        public uint m_iChatID;
    }
}
