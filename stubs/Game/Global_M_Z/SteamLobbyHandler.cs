// Stands in for the game's class SteamLobbyHandler: creates and joins the Steam lobby and trades the Photon room name over lobby chat.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

using System.Text;
using Steamworks;
using Unity.Collections;
using Zorro.Core.Serizalization;

public partial class SteamLobbyHandler
{
    public enum MessageType : byte
    {
        RequestRoomId = 1,
        RoomId = 2
    }

    public CSteamID LobbySteamId = CSteamID.Nil;
    public Callback<LobbyCreated_t> lobbyCreated;
    public Callback<LobbyEnter_t> lobbyEnter;
    public Callback<LobbyDataUpdate_t> lobbyDataUpdate;
    public Callback<LobbyChatMsg_t> lobbyChat;

    public SteamLobbyHandler()
    {
        lobbyCreated = Callback<LobbyCreated_t>.Create(OnLobbyCreated);
        lobbyEnter = Callback<LobbyEnter_t>.Create(OnLobbyEnter);
        lobbyDataUpdate = Callback<LobbyDataUpdate_t>.Create(OnLobbyDataUpdate);
        lobbyChat = Callback<LobbyChatMsg_t>.Create(OnLobbyChat);
    }

    public bool InLobby => LobbySteamId != CSteamID.Nil;

    public bool IsOwner => InLobby && SteamMatchmaking.GetLobbyOwner(LobbySteamId) == SteamUser.GetSteamID();

    public void CreateLobby(int maxMembers)
    {
        SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, maxMembers);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JoinLobby(CSteamID lobbyID)
    {
        SteamMatchmaking.JoinLobby(lobbyID);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LeaveLobby()
    {
        if (InLobby)
            SteamMatchmaking.LeaveLobby(LobbySteamId);
        LobbySteamId = CSteamID.Nil;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLobbyCreated(LobbyCreated_t param)
    {
        if (param.m_eResult != EResult.k_EResultOK)
            return;
        LobbySteamId = new CSteamID(param.m_ulSteamIDLobby);
        SetLobbyData();
    }

    // A joiner asks the owner for the Photon room once inside.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLobbyEnter(LobbyEnter_t param)
    {
        if (param.m_EChatRoomEnterResponse != (uint)EChatRoomEnterResponse.k_EChatRoomEnterResponseSuccess)
            return;
        LobbySteamId = new CSteamID(param.m_ulSteamIDLobby);
        if (!IsOwner)
            RequestPhotonRoomID();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLobbyDataUpdate(LobbyDataUpdate_t param)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnLobbyChat(LobbyChatMsg_t param)
    {
        CSteamID lobby = new CSteamID(param.m_ulSteamIDLobby);
        byte[] payload = new byte[4096];
        int length = SteamMatchmaking.GetLobbyChatEntry(lobby, (int)param.m_iChatID, out CSteamID sender, payload, payload.Length, out _);
        if (length <= 0)
            return;
        byte[] message = new byte[length];
        Array.Copy(payload, message, length);
        using BinaryDeserializer reader = new BinaryDeserializer(message, Allocator.Temp);
        MessageType type = (MessageType)reader.ReadByte();
        HandleMessage(type, reader, sender);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RequestPhotonRoomID()
    {
        byte[] payload = { (byte)MessageType.RequestRoomId };
        SteamMatchmaking.SendLobbyChatMsg(LobbySteamId, payload, payload.Length);
    }

    // The owner answers a room request with the room name; a joiner receiving it joins that room.
    public void HandleMessage(MessageType type, BinaryDeserializer reader, CSteamID sender)
    {
        switch (type)
        {
            case MessageType.RequestRoomId:
                if (IsOwner && PhotonNetwork.CurrentRoom != null)
                    SendRoomId(PhotonNetwork.CurrentRoom.Name);
                break;
            case MessageType.RoomId:
            {
                string room = reader.ReadString(Encoding.ASCII);
                if (!IsOwner && !string.IsNullOrEmpty(room))
                    PhotonNetwork.JoinRoom(room);
                break;
            }
        }
    }

    public void SendRoomId(string room)
    {
        byte[] name = Encoding.ASCII.GetBytes(room);
        byte[] payload = new byte[1 + 4 + name.Length];
        payload[0] = (byte)MessageType.RoomId;
        BitConverter.GetBytes(name.Length).CopyTo(payload, 1);
        name.CopyTo(payload, 5);
        SteamMatchmaking.SendLobbyChatMsg(LobbySteamId, payload, payload.Length);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLobbyData()
    {
        if (!InLobby)
            return;
        SteamMatchmaking.SetLobbyData(LobbySteamId, "version", Application.version);
        if (PhotonNetwork.CurrentRoom != null)
            SteamMatchmaking.SetLobbyData(LobbySteamId, "room", PhotonNetwork.CurrentRoom.Name);
    }
}
