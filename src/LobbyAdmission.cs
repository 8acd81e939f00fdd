/*
 * Enforces an admission protocol so an island can start only when every Photon player in the room
 * is a Steam lobby member running the same protocol. The host creating a Steam lobby, or a player
 * entering one that carries the marker, calls Attach, which publishes lobby and member markers,
 * creates a random per-lobby nonce and publishes a Photon proof holding the local Steam ID. The
 * game's single room-ID request is rerouted through Harmony to a nonce-bearing request; the host
 * answers with the nonce, the requester's Steam ID and the room name, and only a matching answer
 * reaches the game's handler. All state is static and per lobby, and Reset clears it when the
 * lobby is left or changes. CanStart then cross-checks Steam members against Photon proofs.
 */
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection.Emit;
using Unity.Collections;
using UnityEngine;
using Zorro.Core.Serizalization;
using Zorro.UI.Modal;

namespace JALLETIX.Library;

internal static class LobbyAdmission
{
    // The global marker enables only the current protocol. Incompatible releases see no marker.
    private const string MarkerKey = "af.jalletix.library/admission";
    /// <summary>
    /// Used as both a lobby data key and a member data key; internal so the tag refresher can
    /// delete and rewrite the same key.
    /// </summary>
    internal const string SteamKey = "JalletixAdmission";
    private const string ProofKey = "af.jalletix.library/admission/proof";
    private const byte RequestMessageType = 3, ResponseMessageType = 4, Protocol = 2;
    /// <summary>
    /// The protocol number as invariant text, "2"; markers match only when this string is equal
    /// ordinally.
    /// </summary>
    internal static readonly string MarkerValue = Protocol.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Wire sizes: a request is type, protocol and a 16-byte nonce (18); a response header adds an
    /// 8-byte Steam ID and a 4-byte name length (30); a proof is a protocol byte plus an 8-byte
    /// Steam ID (9).
    /// </summary>
    private const int RequestLength = 2 + 16, ResponseHeaderLength = 2 + 16 + 8 + 4, ProofLength = 1 + 8;
    /// <summary>
    /// Size of the buffer lobby chat entries are read into, and the upper bound for a whole
    /// response.
    /// </summary>
    private const int MessageCapacity = 1024;
    private const string WaitingForAirportMembers = "Wait for every player to join the airport before starting the island.";
    /// <summary>
    /// Held so Reset can dispose the chat-update subscription created for the current lobby.
    /// </summary>
    private static Callback<LobbyChatUpdate_t> LobbyChanges;
    private static AdmissionNonce LocalNonce;
    /// <summary>
    /// RejectedLobbyId is the lobby whose incompatible-host modal was last shown, so repeated
    /// attempts on it don't reopen the modal.
    /// </summary>
    private static ulong CurrentLobbyId, RejectedLobbyId;
    private static RoomRequestLifecycle RequestState;
    /// <summary>
    /// Each failure is logged once per lobby; Reset clears both flags.
    /// </summary>
    private static bool ProofFailureLogged, ResponseFailureLogged;
    private static string LastStartFailure;

    /// <summary>
    /// Blocks the start unless the local client is attached to a marked lobby, every Steam member
    /// has a matching member marker, every Photon player carries a proof naming a Steam member, and
    /// every Steam member is covered by some proof. For example, three Steam members but only two
    /// proofs fails the last loop with the waiting message.
    /// </summary>
    internal static bool CanStart(Room Room)
    {
        // Offline rooms have no Steam lobby to check against, so they always pass.
        if (Room.IsOffline)
        {
            LastStartFailure = null;
            return true;
        }
        if (!SteamManager.Initialized || CurrentLobbyId == 0 || LocalNonce.IsZero)
            return BlockStart("The Steam lobby is unavailable. Reconnect through Steam before starting the island.");
        var lobby = new CSteamID(CurrentLobbyId);
        if (!IsAdmissionLobby(lobby))
            return BlockStart("The lobby does not support JALLETIX Library. Create a new lobby before starting the island.");
        var members = SteamMatchmaking.GetNumLobbyMembers(lobby);
        var lobbyMembers = new HashSet<ulong>(members);
        for (var member = 0; member < members; member++)
        {
            var steamId = SteamMatchmaking.GetLobbyMemberByIndex(lobby, member);
            if (!HasMarker(lobby, steamId))
                return BlockStart("A lobby member has no compatible JALLETIX Library version. Install the same version on every player.");
            lobbyMembers.Add(steamId.m_SteamID);
        }
        // Collects the Steam IDs the Photon players prove, so the final loop can find lobby
        // members with no player in the room yet.
        var proved = new HashSet<ulong>(Room.Players.Count);
        foreach (var player in Room.Players.Values)
        {
            if (!TryReadProof(player.CustomProperties[ProofKey], out var steamId))
                return BlockStart(WaitingForAirportMembers);
            if (!lobbyMembers.Contains(steamId))
                return BlockStart("An airport player is not in the Steam lobby. Rejoin the lobby before starting the island.");
            proved.Add(steamId);
        }
        foreach (var member in lobbyMembers)
        if (!proved.Contains(member))
            return BlockStart(WaitingForAirportMembers);
        LastStartFailure = null;
        return true;
    }

    /// <summary>
    /// Always returns false; the log line and modal appear only when the message differs from the
    /// previous failure, so repeated start attempts with the same cause don't stack modals. A
    /// successful check clears the remembered message.
    /// </summary>
    private static bool BlockStart(string Message)
    {
        if (string.Equals(LastStartFailure, Message, StringComparison.Ordinal)) return false;
        LastStartFailure = Message;
        Plugin.JALLETIXLog.LogError(Message);
        ShowModal(Message);
        return false;
    }

    internal static void RoomJoined() => TryPublishProof();

    internal static void Shutdown() => Reset();

    private static void ShowModal(string Message) => Modal.OpenModal(
        new DefaultHeaderModalOption("JALLETIX Library", Message),
        new ModalButtonsOption(new[] { new ModalButtonsOption.Option("OK", null) }), null);

    private static void ShowIncompatibleHost(CSteamID Lobby)
    {
        if (RejectedLobbyId == Lobby.m_SteamID) return;
        RejectedLobbyId = Lobby.m_SteamID;
        ShowModal("The host has no compatible JALLETIX Library version. Join a host with the same version.");
    }

    /// <summary>
    /// PublishGlobalMarker is true only for a freshly created lobby, where the host writes the
    /// lobby-level marker; joiners attach only when that marker is already present.
    /// </summary>
    private static void Attach(CSteamID Lobby, bool PublishGlobalMarker)
    {
        if (!PublishGlobalMarker && !IsAdmissionLobby(Lobby)) return;
        // A new lobby ID discards all prior state, including the previous callback, and starts
        // with a fresh nonce, so a response meant for an earlier lobby session can't match.
        if (CurrentLobbyId != Lobby.m_SteamID)
        {
            Reset();
            CurrentLobbyId = Lobby.m_SteamID;
            LocalNonce = AdmissionNonce.Create();
            LobbyChanges = Callback<LobbyChatUpdate_t>.Create(LobbyChanged);
        }
        // If the host can't write the lobby marker, the member marker and proof are not published.
        if (PublishGlobalMarker && !SteamMatchmaking.SetLobbyData(Lobby, SteamKey, MarkerValue))
        {
            Plugin.JALLETIXLog.LogError("The lobby could not enable JALLETIX Library. Create a new lobby before starting the island.");
            return;
        }
        SteamMatchmaking.SetLobbyMemberData(Lobby, SteamKey, MarkerValue);
        TryPublishProof();
    }
    /// <summary>
    /// The callback is taken into a local and disposed only after every field is cleared.
    /// </summary>
    private static void Reset()
    {
        var changes = LobbyChanges;
        LobbyChanges = null;
        LocalNonce = default;
        CurrentLobbyId = 0;
        RejectedLobbyId = 0;
        RequestState = RoomRequestLifecycle.None;
        ProofFailureLogged = false;
        ResponseFailureLogged = false;
        LastStartFailure = null;
        changes?.Dispose();
    }
    /// <summary>
    /// Membership changes in the tracked lobby resend a pending request, for example when the host
    /// becomes reachable after a join.
    /// </summary>
    private static void LobbyChanged(LobbyChatUpdate_t Change)
    {
        if (CurrentLobbyId != Change.m_ulSteamIDLobby) return;
        RetryRoomRequest();
    }
    private static bool IsAdmissionLobby(CSteamID Lobby) => SteamManager.Initialized && string.Equals(SteamMatchmaking.GetLobbyData(Lobby, SteamKey), MarkerValue, StringComparison.Ordinal);
    private static bool HasMarker(CSteamID Lobby, CSteamID Member) => string.Equals(SteamMatchmaking.GetLobbyMemberData(Lobby, Member, SteamKey), MarkerValue, StringComparison.Ordinal);
    private static bool IsMember(CSteamID Lobby, ulong MemberId)
    {
        var members = SteamMatchmaking.GetNumLobbyMembers(Lobby);
        for (var member = 0; member < members; member++)
        if (SteamMatchmaking.GetLobbyMemberByIndex(Lobby, member).m_SteamID == MemberId) return true;
        return false;
    }
    /// <summary>
    /// Example: the request is always 18 bytes, type 3, protocol 2, then the nonce written as two
    /// little-endian 64-bit halves.
    /// </summary>
    private static byte[] EncodeRequest(AdmissionNonce Nonce)
    {
        var request = new byte[RequestLength];
        request[0] = RequestMessageType;
        request[1] = Protocol;
        Nonce.Write(request.AsSpan(2, 16));
        return request;
    }
    /// <summary>
    /// Rejects any length other than 18, a wrong type or protocol, and an all-zero nonce.
    /// </summary>
    private static bool TryReadRequest(byte[] Payload, int Length, out AdmissionNonce Nonce)
    {
        Nonce = default;
        if (Length != RequestLength || Payload[0] != RequestMessageType || Payload[1] != Protocol) return false;
        Nonce = AdmissionNonce.Read(Payload.AsSpan(2, 16));
        return !Nonce.IsZero;
    }
    /// <summary>
    /// Returns null for an empty name, a name longer than 994 characters (1024 minus the 30-byte
    /// header) or any non-ASCII character, since each character is stored as one byte. A
    /// three-character name gives a 33-byte response with 3 at offset 26.
    /// </summary>
    private static byte[] EncodeResponse(AdmissionNonce Nonce, ulong SourceMember, string RoomName)
    {
        var nameLength = RoomName.Length;
        if (nameLength == 0 || nameLength > MessageCapacity - ResponseHeaderLength) return null;
        for (var index = 0; index < nameLength; index++) if (RoomName[index] > 127) return null;
        var response = new byte[ResponseHeaderLength + nameLength];
        response[0] = ResponseMessageType;
        response[1] = Protocol;
        Nonce.Write(response.AsSpan(2, 16));
        BinaryPrimitives.WriteUInt64LittleEndian(response.AsSpan(RequestLength, 8), SourceMember);
        BinaryPrimitives.WriteInt32LittleEndian(response.AsSpan(26, 4), nameLength);
        for (var index = 0; index < nameLength; index++) response[ResponseHeaderLength + index] = (byte)RoomName[index];
        return response;
    }
    private static bool TryReadResponse(byte[] Payload, int Length, out AdmissionNonce Nonce, out ulong SourceMember)
    {
        Nonce = default;
        SourceMember = 0;
        // A length equal to the header is rejected, matching the encoder's refusal of empty names.
        if (Length <= ResponseHeaderLength || Length > MessageCapacity || Payload[0] != ResponseMessageType || Payload[1] != Protocol) return false;
        var nameLength = BinaryPrimitives.ReadInt32LittleEndian(Payload.AsSpan(26, 4));
        // The declared name length must equal the bytes left after the header, so truncated or
        // padded messages fail.
        if (nameLength != Length - ResponseHeaderLength) return false;
        for (var index = ResponseHeaderLength; index < Length; index++) if (Payload[index] > 127) return false;
        Nonce = AdmissionNonce.Read(Payload.AsSpan(2, 16));
        SourceMember = BinaryPrimitives.ReadUInt64LittleEndian(Payload.AsSpan(RequestLength, 8));
        return !Nonce.IsZero && SourceMember != 0;
    }
    private static byte[] EncodeProof(ulong SourceMember)
    {
        var proof = new byte[ProofLength];
        proof[0] = Protocol;
        BinaryPrimitives.WriteUInt64LittleEndian(proof.AsSpan(1, 8), SourceMember);
        return proof;
    }
    /// <summary>
    /// Anything not a 9-byte array starting with the protocol byte, including a missing property,
    /// fails, as does a zero Steam ID.
    /// </summary>
    private static bool TryReadProof(object Value, out ulong SourceMember)
    {
        SourceMember = 0;
        var proof = Value as byte[];
        if (proof == null || proof.Length != ProofLength || proof[0] != Protocol) return false;
        SourceMember = BinaryPrimitives.ReadUInt64LittleEndian(proof.AsSpan(1, 8));
        return SourceMember != 0;
    }
    /// <summary>
    /// Does nothing until the client is attached to a lobby and inside a Photon room; it is called
    /// both from Attach and when a room is joined, so whichever happens last publishes the proof.
    /// </summary>
    private static void TryPublishProof()
    {
        if (CurrentLobbyId == 0 || LocalNonce.IsZero || PhotonNetwork.CurrentRoom == null || PhotonNetwork.LocalPlayer == null) return;
        var steamId = SteamUser.GetSteamID().m_SteamID;
        if (steamId == 0) return;
        var proof = EncodeProof(steamId);
        var player = PhotonNetwork.LocalPlayer;
        // Skips the write when the same proof bytes are already set, avoiding a property update on
        // every call.
        if (player.CustomProperties[ProofKey] is byte[] existing && existing.AsSpan().SequenceEqual(proof)) return;
        if (player.SetCustomProperties(new Hashtable { [ProofKey] = proof })) return;
        if (ProofFailureLogged) return;
        ProofFailureLogged = true;
        Plugin.JALLETIXLog.LogError("The player's lobby membership could not be confirmed. Rejoin the lobby before starting the island.");
    }

    [HarmonyPatch(typeof(SteamLobbyHandler), nameof(SteamLobbyHandler.JoinLobby), typeof(CSteamID))]
    private static class JoinLobbyPatch
    {
        /// <summary>
        /// Skips the game's join entirely for lobbies without the marker and shows the
        /// incompatible-host modal; a successful check clears the rejected lobby so a later
        /// rejection shows again.
        /// </summary>
        [HarmonyPrefix]
        private static bool Prefix(ref CSteamID lobbyID)
        {
            if (IsAdmissionLobby(lobbyID))
            {
                RejectedLobbyId = 0;
                return true;
            }
            ShowIncompatibleHost(lobbyID);
            return false;
        }
    }

    [HarmonyPatch(typeof(SteamLobbyHandler), nameof(SteamLobbyHandler.OnLobbyCreated), typeof(LobbyCreated_t))]
    private static class LobbyCreatedPatch
    {
        /// <summary>
        /// Runs before the game's handler so the marker and nonce exist before the game acts on the
        /// new lobby; failed creations are ignored.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(ref LobbyCreated_t param)
        {
            if (param.m_eResult == EResult.k_EResultOK) Attach(new CSteamID(param.m_ulSteamIDLobby), true);
        }
    }

    [HarmonyPatch(typeof(SteamLobbyHandler), nameof(SteamLobbyHandler.OnLobbyEnter), typeof(LobbyEnter_t))]
    private static class LobbyEnteredPatch
    {
        /// <summary>
        /// Attaches only when the entry succeeded and the handler's lobby is this one; a failed
        /// entry into the tracked lobby drops its state.
        /// </summary>
        [HarmonyPostfix]
        private static void Postfix(SteamLobbyHandler __instance, ref LobbyEnter_t param)
        {
            var lobby = new CSteamID(param.m_ulSteamIDLobby);
            if (param.m_EChatRoomEnterResponse == (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess && __instance.LobbySteamId == lobby)
                Attach(lobby, false);
            else if (CurrentLobbyId == param.m_ulSteamIDLobby)
                Reset();
        }
    }

    /// <summary>
    /// None until a request is delivered, Sent while waiting for the host, Accepted once a matching
    /// response was handed to the game.
    /// </summary>
    private enum RoomRequestLifecycle : byte { None, Sent, Accepted }

    [HarmonyPatch(typeof(SteamLobbyHandler), nameof(SteamLobbyHandler.RequestPhotonRoomID))]
    private static class RoomRequestPatch
    {
        /// <summary>
        /// Swaps the single SendLobbyChatMsg call in the game's room-ID request for
        /// SendRoomRequest, which has the same parameters so the values already on the stack pass
        /// through unchanged. Any other count throws once enumeration finishes, which makes the
        /// patch fail instead of running with no or doubled interception.
        /// </summary>
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
        {
            var sendLobbyChatMessage = new Func<CSteamID, byte[], int, bool>(SteamMatchmaking.SendLobbyChatMsg).Method;
            var sendRoomRequest = new Func<CSteamID, byte[], int, bool>(SendRoomRequest).Method;
            var replaced = 0;
            foreach (var instruction in Instructions)
            {
                if (instruction.opcode == OpCodes.Call && Equals(instruction.operand, sendLobbyChatMessage))
                {
                    instruction.operand = sendRoomRequest;
                    replaced++;
                }
                yield return instruction;
            }
            if (replaced != 1) throw new InvalidOperationException($"SteamLobbyHandler.RequestPhotonRoomID contains {replaced} room request sends; expected 1.");
        }
    }

    /// <summary>
    /// Ignores the game's own payload and sends the nonce request instead; a lobby that was never
    /// attached is treated as an incompatible host.
    /// </summary>
    private static bool SendRoomRequest(CSteamID Lobby, byte[] NativePayload, int NativeLength)
    {
        if (CurrentLobbyId != Lobby.m_SteamID || LocalNonce.IsZero)
        {
            ShowIncompatibleHost(Lobby);
            return false;
        }
        var payload = EncodeRequest(LocalNonce);
        var delivered = SteamMatchmaking.SendLobbyChatMsg(Lobby, payload, payload.Length);
        // A failed send leaves the state at None so retries don't fire for a request that never
        // left.
        RequestState = delivered ? RoomRequestLifecycle.Sent : RoomRequestLifecycle.None;
        return delivered;
    }

    /// <summary>
    /// Resends the same nonce, so a response to any earlier copy still matches; it stops once the
    /// state is Accepted or after Reset.
    /// </summary>
    private static void RetryRoomRequest()
    {
        if (RequestState != RoomRequestLifecycle.Sent || CurrentLobbyId == 0 || LocalNonce.IsZero) return;
        var lobby = new CSteamID(CurrentLobbyId);
        var payload = EncodeRequest(LocalNonce);
        SteamMatchmaking.SendLobbyChatMsg(lobby, payload, payload.Length);
    }

    [HarmonyPatch(typeof(SteamLobbyHandler), nameof(SteamLobbyHandler.OnLobbyDataUpdate), typeof(LobbyDataUpdate_t))]
    private static class LobbyDataUpdatePatch
    {
        [HarmonyPostfix]
        private static void Postfix(ref LobbyDataUpdate_t param)
        {
            // Successful data updates for the tracked lobby are another trigger to resend a
            // pending request.
            if (param.m_bSuccess != 0 && CurrentLobbyId == param.m_ulSteamIDLobby) RetryRoomRequest();
        }
    }

    /// <summary>
    /// Host side: answers only valid requests from current lobby members while the local player
    /// owns the lobby and is in a room. The response echoes the requester's nonce and Steam ID so
    /// only that requester accepts it.
    /// </summary>
    private static void HandleRoomRequest(CSteamID Lobby, CSteamID Sender, byte[] Payload, int Length)
    {
        if (!TryReadRequest(Payload, Length, out var nonce) || !IsMember(Lobby, Sender.m_SteamID) ||
            SteamMatchmaking.GetLobbyOwner(Lobby) != SteamUser.GetSteamID() || PhotonNetwork.CurrentRoom == null) return;
        var response = EncodeResponse(nonce, Sender.m_SteamID, PhotonNetwork.CurrentRoom.Name);
        if (response != null && SteamMatchmaking.SendLobbyChatMsg(Lobby, response, response.Length)) return;
        if (ResponseFailureLogged) return;
        ResponseFailureLogged = true;
        Plugin.JALLETIXLog.LogError("The room details could not be sent. The joining player must rejoin the lobby.");
    }
    /// <summary>
    /// Accepts only while a request is pending, only from the lobby owner, and only when both the
    /// nonce and the target Steam ID match the local client.
    /// </summary>
    private static void HandleRoomResponse(SteamLobbyHandler Handler, CSteamID Lobby, CSteamID Sender, byte[] Payload, int Length)
    {
        if (RequestState != RoomRequestLifecycle.Sent || Sender != SteamMatchmaking.GetLobbyOwner(Lobby) ||
            !TryReadResponse(Payload, Length, out var nonce, out var target) || nonce != LocalNonce ||
            target != SteamUser.GetSteamID().m_SteamID) return;
        // One byte read each for type and protocol and three 8-byte reads skip the nonce and the
        // target ID, leaving the reader at offset 26, the name length followed by the name.
        using var reader = new BinaryDeserializer(Payload, Allocator.Temp);
        reader.ReadByte();
        reader.ReadByte();
        reader.ReadUlong();
        reader.ReadUlong();
        reader.ReadUlong();
        Handler.HandleMessage(SteamLobbyHandler.MessageType.RoomId, reader, Lobby);
        // Moving to Accepted makes any later response, including duplicates from retries, fail the
        // first check.
        RequestState = RoomRequestLifecycle.Accepted;
    }

    [HarmonyPatch(typeof(SteamLobbyHandler), nameof(SteamLobbyHandler.OnLobbyChat), typeof(LobbyChatMsg_t))]
    private static class LobbyChatPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(SteamLobbyHandler __instance, ref LobbyChatMsg_t param)
        {
            // Chat in lobbies that aren't tracked goes to the game's handler untouched.
            if (CurrentLobbyId == 0 || LocalNonce.IsZero || CurrentLobbyId != param.m_ulSteamIDLobby) return true;
            var lobby = new CSteamID(CurrentLobbyId);
            var payload = new byte[MessageCapacity];
            // The checked cast throws instead of wrapping if the chat ID doesn't fit in an int.
            var length = SteamMatchmaking.GetLobbyChatEntry(lobby, checked((int)param.m_iChatID), out var sender, payload, payload.Length, out _);
            if (length <= 0) return false;
            // While a lobby is tracked, types 1 and 2 are swallowed, the two admission types are
            // handled here, and only other first bytes reach the game's handler.
            switch (payload[0])
            {
                case 1:
                case 2:
                    return false;
                case RequestMessageType:
                    HandleRoomRequest(lobby, sender, payload, length);
                    return false;
                case ResponseMessageType:
                    HandleRoomResponse(__instance, lobby, sender, payload, length);
                    return false;
                default:
                    return true;
            }
        }
    }

    [HarmonyPatch(typeof(SteamLobbyHandler), nameof(SteamLobbyHandler.LeaveLobby))]
    private static class LobbyLeftPatch
    {
        /// <summary>
        /// Runs before the game leaves so state and the callback are cleared whatever the original
        /// does.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix() => Reset();
    }

    /// <summary>
    /// A 128-bit value kept as two 64-bit halves; the default all-zero value means no nonce, so
    /// every check for an attached lobby also tests IsZero.
    /// </summary>
    private readonly struct AdmissionNonce(ulong Low, ulong High) : IEquatable<AdmissionNonce>
    {
        internal ulong Low { get; } = Low;
        internal ulong High { get; } = High;
        internal bool IsZero => Low == 0 && High == 0;

        /// <summary>
        /// Fills the 16 bytes from a new GUID and splits them into the two little-endian halves.
        /// </summary>
        internal static AdmissionNonce Create()
        {
            var bytes = Guid.NewGuid().ToByteArray();
            return Read(bytes);
        }

        internal static AdmissionNonce Read(ReadOnlySpan<byte> Bytes)
        {
            return new AdmissionNonce(BinaryPrimitives.ReadUInt64LittleEndian(Bytes[..8]), BinaryPrimitives.ReadUInt64LittleEndian(Bytes.Slice(8, 8)));
        }

        internal void Write(Span<byte> Bytes)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(Bytes[..8], Low);
            BinaryPrimitives.WriteUInt64LittleEndian(Bytes.Slice(8, 8), High);
        }

        public bool Equals(AdmissionNonce Other) => Low == Other.Low && High == Other.High;

        public override bool Equals(object Value) => Value is AdmissionNonce nonce && Equals(nonce);

        public override int GetHashCode() => HashCode.Combine(Low, High);

        public static bool operator ==(AdmissionNonce Left, AdmissionNonce Right) => Left.Equals(Right);

        public static bool operator !=(AdmissionNonce Left, AdmissionNonce Right) => !Left.Equals(Right);
    }
}

/// <summary>
/// After the game's own metadata write, removes our lobby tag and writes it again a second later,
/// without letting an enabled marker survive if that retry cannot be confirmed.
/// </summary>
[HarmonyPatch(typeof(SteamLobbyHandler), nameof(SteamLobbyHandler.SetLobbyData))]
internal static class LobbyTagRefresh
{
    /// <summary>
    /// Only the lobby owner acts, and only when the lobby marker is set or the local member marker
    /// shows this client took part. The tag is deleted now and rewritten by a coroutine one second
    /// later; exceptions are logged as warnings instead of escaping into the game's method.
    /// </summary>
    [HarmonyPostfix]
    private static void Postfix(SteamLobbyHandler __instance)
    {
        try
        {
            if (!SteamManager.Initialized) return;
            var lobby = __instance.LobbySteamId;
            if (lobby.m_SteamID == 0 || SteamMatchmaking.GetLobbyOwner(lobby) != SteamUser.GetSteamID()) return;
            if (!string.Equals(SteamMatchmaking.GetLobbyData(lobby, LobbyAdmission.SteamKey), LobbyAdmission.MarkerValue, StringComparison.Ordinal) &&
                !LobbyMarked(lobby)) return;
            SteamMatchmaking.DeleteLobbyData(lobby, LobbyAdmission.SteamKey);
            Plugin.StartRoutine(WriteLater(lobby));
        }
        catch (Exception Problem)
        {
            Plugin.JALLETIXLog.LogWarning("The lobby tag could not be refreshed. " + Problem.Message);
        }
    }

    private static bool LobbyMarked(CSteamID Lobby) => string.Equals(
        SteamMatchmaking.GetLobbyMemberData(Lobby, SteamUser.GetSteamID(), LobbyAdmission.SteamKey),
        LobbyAdmission.MarkerValue,
        StringComparison.Ordinal);

    /// <summary>
    /// Waits one second of real time by yielding each frame, so the delay ignores time scale. The
    /// rewrite happens only if the local user still owns the lobby; otherwise the tag stays
    /// deleted.
    /// </summary>
    private static System.Collections.IEnumerator WriteLater(CSteamID Lobby)
    {
        var Until = Time.realtimeSinceStartup + 1.0f;
        while (Time.realtimeSinceStartup < Until) yield return null;
        try
        {
            if (SteamManager.Initialized && SteamMatchmaking.GetLobbyOwner(Lobby) == SteamUser.GetSteamID() &&
                !SteamMatchmaking.SetLobbyData(Lobby, LobbyAdmission.SteamKey, LobbyAdmission.MarkerValue))
                Plugin.JALLETIXLog.LogWarning("The lobby tag could not be written again.");
        }
        catch (Exception Problem)
        {
            Plugin.JALLETIXLog.LogWarning("The lobby tag could not be written again. " + Problem.Message);
        }
    }
}
/// <summary>
/// Keeps the current Photon connection alive in the background during long blocking work by raising
/// KeepAliveInBackground, and restores the previous value when the last lease is disposed.
/// </summary>
internal sealed class PhotonLoadKeepAliveLease : IDisposable
{
    /// <summary>
    /// The shared retention for the current handler; leases taken while it is active share one
    /// saved value.
    /// </summary>
    private static Retention Active;
    private Retention Owner;

    private PhotonLoadKeepAliveLease(Retention Owner)
    {
        this.Owner = Owner;
        Owner.Leases++;
    }

    /// <summary>
    /// Returns null in offline mode, so callers holding the lease must tolerate null. If the
    /// handler instance has changed, a new retention is started; older leases still restore their
    /// own handler.
    /// </summary>
    internal static PhotonLoadKeepAliveLease Acquire()
    {
        if (PhotonNetwork.OfflineMode) return null;
        var handler = PhotonHandler.Instance;
        if (Active == null || Active.Handler != handler) Active = new Retention(handler);
        return new PhotonLoadKeepAliveLease(Active);
    }

    /// <summary>
    /// Idempotent: the first call clears Owner, so a second call does nothing. The saved value is
    /// restored only when the count reaches zero.
    /// </summary>
    public void Dispose()
    {
        var owner = Owner;
        Owner = null;
        if (owner == null || --owner.Leases != 0) return;
        owner.Handler.KeepAliveInBackground = owner.PreviousKeepAliveInBackground;
        if (Active == owner) Active = null;
    }

    private sealed class Retention
    {
        internal readonly PhotonHandler Handler;
        internal readonly int PreviousKeepAliveInBackground;
        internal int Leases;

        /// <summary>
        /// Saves the handler's current value before raising it to int.MaxValue, so the last release
        /// restores what was there before the first lease.
        /// </summary>
        internal Retention(PhotonHandler Handler)
        {
            this.Handler = Handler;
            PreviousKeepAliveInBackground = Handler.KeepAliveInBackground;
            Handler.KeepAliveInBackground = int.MaxValue;
        }
    }
}

/// <summary>
/// Disconnects from Photon and returns an exception that describes the rejection.
/// </summary>
internal static class PhotonRoomRejection
{
    /// <summary>
    /// Disconnects before returning the exception, so the caller must throw it to report the
    /// rejection.
    /// </summary>
    internal static InvalidOperationException Disconnect(string Message)
    {
        PhotonNetwork.Disconnect();
        return new InvalidOperationException(Message);
    }
}
