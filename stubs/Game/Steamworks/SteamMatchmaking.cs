// Stand-in for Steamworks.NET's SteamUser and SteamMatchmaking: the signed-in user and the lobbies this machine
// holds in memory (members, lobby and member data, chat messages). Results arrive through Callback<T>.
using System;
using System.Collections.Generic;

namespace Steamworks
{
    public static class SteamUser
    {
        /// <summary>
        /// A fixed ID stands in for the signed-in user, where the real GetSteamID returns the
        /// account logged in to Steam.
        /// </summary>
        private static readonly CSteamID Local = new CSteamID(0x0110000100000001UL);

        public static CSteamID GetSteamID() => Local;
    }

    public static class SteamMatchmaking
    {
        private sealed class Lobby
        {
            internal CSteamID Owner;
            internal ELobbyType Type;
            internal int MaxMembers;
            internal readonly List<CSteamID> Members = new List<CSteamID>();
            internal readonly Dictionary<string, string> Data = new Dictionary<string, string>(StringComparer.Ordinal);
            internal readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();
            internal readonly List<(CSteamID Sender, byte[] Data, EChatEntryType Type)> Chat = new List<(CSteamID, byte[], EChatEntryType)>();
        }

        private const ulong LobbyIdBase = 0x0186000000000000UL;
        /// <summary>
        /// Lobbies exist only in this process's memory, unlike Steam's lobbies, which live on
        /// Steam's servers and can be found and joined by other users; the local user is the only
        /// member ever added here.
        /// </summary>
        private static readonly Dictionary<ulong, Lobby> Lobbies = new Dictionary<ulong, Lobby>();
        private static ulong nextLobby = 1;
        private static ulong nextCall = 1;

        private static Lobby Find(CSteamID steamIDLobby) => Lobbies.TryGetValue(steamIDLobby.m_SteamID, out Lobby lobby) ? lobby : null;

        /// <summary>
        /// cMaxMembers is taken as given here, without Steam's upper bound of 250 members.
        /// </summary>
        public static SteamAPICall_t CreateLobby(ELobbyType eLobbyType, int cMaxMembers)
        {
            var id = new CSteamID(LobbyIdBase + nextLobby++);
            CSteamID user = SteamUser.GetSteamID();
            var lobby = new Lobby { Owner = user, Type = eLobbyType, MaxMembers = cMaxMembers };
            lobby.Members.Add(user);
            Lobbies.Add(id.m_SteamID, lobby);
            SteamAPI.Post(new LobbyCreated_t { m_eResult = EResult.k_EResultOK, m_ulSteamIDLobby = id.m_SteamID });
            SteamAPI.Post(new LobbyEnter_t { m_ulSteamIDLobby = id.m_SteamID, m_EChatRoomEnterResponse = (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess });
            return new SteamAPICall_t(nextCall++);
        }

        public static SteamAPICall_t JoinLobby(CSteamID steamIDLobby)
        {
            Lobby lobby = Find(steamIDLobby);
            CSteamID user = SteamUser.GetSteamID();
            EChatRoomEnterResponse response = EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess;
            if (lobby == null) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseDoesntExist;
            else if (!lobby.Members.Contains(user))
            {
                if (lobby.MaxMembers > 0 && lobby.Members.Count >= lobby.MaxMembers) response = EChatRoomEnterResponse.k_EChatRoomEnterResponseFull;
                else
                {
                    lobby.Members.Add(user);
                    SteamAPI.Post(new LobbyChatUpdate_t
                    {
                        m_ulSteamIDLobby = steamIDLobby.m_SteamID,
                        m_ulSteamIDUserChanged = user.m_SteamID,
                        m_ulSteamIDMakingChange = user.m_SteamID,
                        m_rgfChatMemberStateChange = (uint)EChatMemberStateChange.k_EChatMemberStateChangeEntered,
                    });
                }
            }
            SteamAPI.Post(new LobbyEnter_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_EChatRoomEnterResponse = (uint)response });
            return new SteamAPICall_t(nextCall++);
        }

        public static void LeaveLobby(CSteamID steamIDLobby)
        {
            Lobby lobby = Find(steamIDLobby);
            CSteamID user = SteamUser.GetSteamID();
            if (lobby == null || !lobby.Members.Remove(user)) return;
            lobby.MemberData.Remove(user.m_SteamID);
            if (lobby.Members.Count == 0)
            {
                Lobbies.Remove(steamIDLobby.m_SteamID);
                return;
            }
            if (lobby.Owner == user) lobby.Owner = lobby.Members[0];
            SteamAPI.Post(new LobbyChatUpdate_t
            {
                m_ulSteamIDLobby = steamIDLobby.m_SteamID,
                m_ulSteamIDUserChanged = user.m_SteamID,
                m_ulSteamIDMakingChange = user.m_SteamID,
                m_rgfChatMemberStateChange = (uint)EChatMemberStateChange.k_EChatMemberStateChangeLeft,
            });
        }

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) => Find(steamIDLobby)?.Owner ?? CSteamID.Nil;

        public static int GetNumLobbyMembers(CSteamID steamIDLobby) => Find(steamIDLobby)?.Members.Count ?? 0;

        public static CSteamID GetLobbyMemberByIndex(CSteamID steamIDLobby, int iMember)
        {
            Lobby lobby = Find(steamIDLobby);
            return lobby != null && iMember >= 0 && iMember < lobby.Members.Count ? lobby.Members[iMember] : CSteamID.Nil;
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            Lobby lobby = Find(steamIDLobby);
            return lobby != null && lobby.Data.TryGetValue(pchKey, out string value) ? value : string.Empty;
        }

        /// <summary>Only the owner may write lobby data.</summary>
        public static bool SetLobbyData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            Lobby lobby = Find(steamIDLobby);
            if (lobby == null || lobby.Owner != SteamUser.GetSteamID() || pchKey == null || pchValue == null) return false;
            lobby.Data[pchKey] = pchValue;
            SteamAPI.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_ulSteamIDMember = steamIDLobby.m_SteamID, m_bSuccess = 1 });
            return true;
        }

        public static bool DeleteLobbyData(CSteamID steamIDLobby, string pchKey)
        {
            Lobby lobby = Find(steamIDLobby);
            if (lobby == null || lobby.Owner != SteamUser.GetSteamID() || !lobby.Data.Remove(pchKey)) return false;
            SteamAPI.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_ulSteamIDMember = steamIDLobby.m_SteamID, m_bSuccess = 1 });
            return true;
        }

        public static string GetLobbyMemberData(CSteamID steamIDLobby, CSteamID steamIDUser, string pchKey)
        {
            Lobby lobby = Find(steamIDLobby);
            return lobby != null && lobby.MemberData.TryGetValue(steamIDUser.m_SteamID, out var data) && data.TryGetValue(pchKey, out string value) ? value : string.Empty;
        }

        /// <summary>Sets the local user's own data in a lobby it is a member of.</summary>
        public static void SetLobbyMemberData(CSteamID steamIDLobby, string pchKey, string pchValue)
        {
            Lobby lobby = Find(steamIDLobby);
            CSteamID user = SteamUser.GetSteamID();
            if (lobby == null || !lobby.Members.Contains(user) || pchKey == null) return;
            if (!lobby.MemberData.TryGetValue(user.m_SteamID, out var data))
                lobby.MemberData[user.m_SteamID] = data = new Dictionary<string, string>(StringComparer.Ordinal);
            data[pchKey] = pchValue ?? string.Empty;
            SteamAPI.Post(new LobbyDataUpdate_t { m_ulSteamIDLobby = steamIDLobby.m_SteamID, m_ulSteamIDMember = user.m_SteamID, m_bSuccess = 1 });
        }

        /// <summary>Posts a chat message to every member, this user included.</summary>
        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody)
        {
            Lobby lobby = Find(steamIDLobby);
            CSteamID user = SteamUser.GetSteamID();
            // Steam caps a lobby chat message at 4 KB, but this stub accepts a body of any length.
            if (lobby == null || !lobby.Members.Contains(user) || pvMsgBody == null || cubMsgBody < 0 || cubMsgBody > pvMsgBody.Length) return false;
            byte[] body = new byte[cubMsgBody];
            Array.Copy(pvMsgBody, body, cubMsgBody);
            lobby.Chat.Add((user, body, EChatEntryType.k_EChatEntryTypeChatMsg));
            SteamAPI.Post(new LobbyChatMsg_t
            {
                m_ulSteamIDLobby = steamIDLobby.m_SteamID,
                m_ulSteamIDUser = user.m_SteamID,
                m_eChatEntryType = (byte)EChatEntryType.k_EChatEntryTypeChatMsg,
                m_iChatID = (uint)(lobby.Chat.Count - 1),
            });
            return true;
        }

        /// <summary>Copies a chat message into pvData (at most cubData bytes) and returns the bytes copied.</summary>
        public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID pSteamIDUser, byte[] pvData, int cubData, out EChatEntryType peChatEntryType)
        {
            Lobby lobby = Find(steamIDLobby);
            pSteamIDUser = CSteamID.Nil;
            peChatEntryType = EChatEntryType.k_EChatEntryTypeInvalid;
            if (lobby == null || iChatID < 0 || iChatID >= lobby.Chat.Count || pvData == null) return 0;
            var entry = lobby.Chat[iChatID];
            pSteamIDUser = entry.Sender;
            peChatEntryType = entry.Type;
            int length = Math.Min(Math.Min(cubData, pvData.Length), entry.Data.Length);
            Array.Copy(entry.Data, pvData, length);
            return length;
        }
    }
}
