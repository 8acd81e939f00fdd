/*
 * Checks how the game's SteamLobbyHandler behaves with the library loaded. A hosting lobby carries
 * the JalletixAdmission marker and answers room requests over lobby chat. A lobby without the
 * marker is refused with one modal, and an online Photon room outside a Steam lobby cannot start
 * the island. Frames pumps Steam callbacks and host frames together. Handler builds a fresh
 * handler, creating a SteamManager first if none is initialized, and Close leaves the lobby and
 * disposes the handler's four callbacks. Each test restores Photon, the open modals and the scene
 * in finally.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Photon.Pun;
using Steamworks;
using UnityEngine;
using Xunit;
using Zorro.UI.Modal;

namespace JALLETIX.Tests;

[Collection("Host")]
public sealed class LobbyTests
{
    private const string Marker = "JalletixAdmission";
    public LobbyTests(HostFixture host) { }

    /// <summary>Steam results reach the game's callbacks when the game runs them, each frame.</summary>
    private static void Frames(int count)
    {
        // Callbacks run before each frame, so a result that arrived is seen by the handler in that
        // same frame.
        for (int i = 0; i < count; i++)
        {
            SteamAPI.RunCallbacks();
            Host.Program.RunFrames(1);
        }
    }

    private static SteamLobbyHandler Handler()
    {
        if (!SteamManager.Initialized)
            new GameObject("SteamManager").AddComponent<SteamManager>();
        return new SteamLobbyHandler();
    }

    private static void Close(SteamLobbyHandler handler)
    {
        // Disposing the callbacks keeps a handler left over from an earlier test from reacting to
        // Steam events in later tests.
        handler.LeaveLobby();
        handler.lobbyCreated.Dispose();
        handler.lobbyEnter.Dispose();
        handler.lobbyDataUpdate.Dispose();
        handler.lobbyChat.Dispose();
    }

    private static byte[] Chat(CSteamID lobby, int index)
    {
        // Only the first length bytes of the 1024-byte buffer are kept; an index that yields no
        // bytes comes back empty and is dropped by the caller.
        var data = new byte[1024];
        int length = SteamMatchmaking.GetLobbyChatEntry(lobby, index, out _, data, data.Length, out _);
        return data.Take(length).ToArray();
    }

    [Fact]
    public void AHostsLobbyIsMarkedAndAnswersARoomRequestWithItsRoom()
    {
        // In offline mode the room exists at once without a server, so the local player has custom
        // properties to inspect.
        PhotonNetwork.OfflineMode = true;
        PhotonNetwork.CreateRoom("admission-room");
        SteamLobbyHandler host = Handler();
        try
        {
            host.CreateLobby(4);
            Frames(2);
            CSteamID lobby = host.LobbySteamId;
            Assert.Equal("2", SteamMatchmaking.GetLobbyMemberData(lobby, SteamUser.GetSteamID(), Marker));
            // The player's proof in the room names its Steam ID.
            byte[] proof = (byte[])PhotonNetwork.LocalPlayer.CustomProperties["af.jalletix.library/admission/proof"];
            // The first byte is 2, and the next eight bytes, read by BitConverter, must equal this
            // user's Steam ID.
            Assert.Equal(2, proof[0]);
            Assert.Equal(SteamUser.GetSteamID().m_SteamID, BitConverter.ToUInt64(proof, 1));
            // The game's own lobby-data write is followed by the marker again a second later.
            var clock = Stopwatch.StartNew();
            // Lobby data changes only as Steam callbacks arrive, so the test polls for up to five
            // seconds of wall time.
            while (SteamMatchmaking.GetLobbyData(lobby, Marker) != "2" && clock.Elapsed < TimeSpan.FromSeconds(5))
                Frames(1);
            Assert.Equal("2", SteamMatchmaking.GetLobbyData(lobby, Marker));

            // The room request the game sends carries this client's nonce; the owner answers with the room's name.
            host.RequestPhotonRoomID();
            Frames(2);
            // The first eight chat slots are read; the request is the first entry and the response
            // is the first entry that starts with 4.
            var chat = Enumerable.Range(0, 8).Select(index => Chat(lobby, index)).Where(entry => entry.Length > 0).ToList();
            byte[] request = chat[0], response = chat.First(entry => entry[0] == 4);
            // The 18-byte request is the two header bytes 3, 2 and a 16-byte nonce. The response
            // repeats that nonce at bytes 2 to 17, and the room name is ASCII from byte 30 to the
            // end; bytes 18 to 29 are not checked.
            Assert.Equal(new byte[] { 3, 2 }, request.Take(2));
            Assert.Equal(18, request.Length);
            Assert.Equal(new byte[] { 4, 2 }, response.Take(2));
            Assert.Equal(request.Skip(2), response.Skip(2).Take(16));
            Assert.Equal("admission-room", System.Text.Encoding.ASCII.GetString(response, 30, response.Length - 30));
        }
        finally
        {
            Close(host);
            PhotonNetwork.LeaveRoom();
        }
    }

    [Fact]
    public void ALobbyWithoutTheMarkerIsNotJoinedAndSaysSoOnce()
    {
        // A lobby made by a host without the library: no handler of this client hears of it, the game's own included.
        SteamLobbyHandler game = GameHandler.GetService<SteamLobbyHandler>();
        game.lobbyCreated.Unregister();
        CSteamID lobby = CSteamID.Nil;
        // The temporary callback captures the new lobby's id and is disposed after one frame.
        using (Callback<LobbyCreated_t>.Create(created => lobby = new CSteamID(created.m_ulSteamIDLobby)))
        {
            SteamMatchmaking.CreateLobby(ELobbyType.k_ELobbyTypeFriendsOnly, 4);
            Frames(1);
        }
        game.lobbyCreated = Callback<LobbyCreated_t>.Create(game.OnLobbyCreated);
        SteamLobbyHandler joiner = Handler();
        // Modal counts are measured against this baseline, since earlier tests may have left
        // modals open.
        int modals = Modal.Open.Count;
        try
        {
            joiner.JoinLobby(lobby);
            Frames(1);
            Assert.False(joiner.InLobby);
            Assert.Equal(modals + 1, Modal.Open.Count);
            Assert.Contains("no compatible JALLETIX Library version", ((DefaultHeaderModalOption)Modal.Open[^1].header).body);
            // A second join to the same lobby adds no further modal.
            joiner.JoinLobby(lobby);
            Frames(1);
            Assert.Equal(modals + 1, Modal.Open.Count);
        }
        finally
        {
            // Only modals opened during this test are closed, newest first.
            while (Modal.Open.Count > modals)
                Modal.Open[^1].Close(0);
            Close(joiner);
            SteamMatchmaking.LeaveLobby(lobby);
        }
    }

    [Fact]
    public void AnOnlineHostOutsideASteamLobbyCannotStartTheIsland()
    {
        PhotonNetwork.OfflineMode = false;
        // Connecting and creating the room each need frames before the next step can see their
        // result.
        PhotonNetwork.ConnectUsingSettings();
        Frames(3);
        PhotonNetwork.CreateRoom("gate-room");
        Frames(3);
        UnityEngine.SceneManagement.SceneManager.LoadScene("Airport");
        Frames(3);
        int modals = Modal.Open.Count;
        try
        {
            // The room must be a real online room, not an offline one, for the gate to apply.
            Assert.True(PhotonNetwork.InRoom && !PhotonNetwork.CurrentRoom.IsOffline);
            BoardingPass pass = UnityEngine.Object.FindAnyObjectByType<BoardingPass>();
            pass.StartGame();
            Frames(3);
            Assert.Equal("Airport", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.Equal(modals + 1, Modal.Open.Count);
            Assert.StartsWith("The Steam lobby is unavailable.", ((DefaultHeaderModalOption)Modal.Open[^1].header).body);
            // The same refusal is told once.
            pass.StartGame();
            Frames(1);
            Assert.Equal(modals + 1, Modal.Open.Count);
        }
        finally
        {
            while (Modal.Open.Count > modals)
                Modal.Open[^1].Close(0);
            PhotonNetwork.LeaveRoom();
            PhotonNetwork.Disconnect();
            Frames(2);
            // Going back to Title leaves the scene where the other tests expect it.
            UnityEngine.SceneManagement.SceneManager.LoadScene("Title");
            Frames(2);
        }
    }
}
