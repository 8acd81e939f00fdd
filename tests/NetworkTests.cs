using System;
using System.Diagnostics;
using System.Linq;
using JALLETIX.Library;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Zorro.Core;
using Zorro.UI.Modal;
using Hashtable = ExitGames.Client.Photon.Hashtable;
using Object = UnityEngine.Object;

namespace JALLETIX.Tests;

/// <summary>
/// Runs hosted in an online room held in memory, with the host's Steam lobby, as a host starts them from the
/// airport (hosting from the title, or a room and lobby made here): the run's configuration across the room and the network ids of its generated content. Each test
/// leaves the room, the lobby and the run for the title again.
/// </summary>
[Collection("Host")]
public sealed class NetworkTests : IDisposable
{
    private const string Configuration = "af.jalletix.library/c";
    private const string State = "af.jalletix.library/state/";
    private readonly ConnectionState connection = NetworkConnector.CurrentConnectionState;
    private readonly bool offline = PhotonNetwork.OfflineMode;
    private readonly int modals = Modal.Open.Count;
    private readonly SteamLobbyHandler lobby = GameHandler.GetService<SteamLobbyHandler>();

    public NetworkTests(HostFixture host) { }

    /// <summary>Photon results reach the game on frames; Steam results when the game runs its callbacks.</summary>
    private static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            SteamAPI.RunCallbacks();
            Host.Program.RunFrames(1);
        }
    }

    /// <summary>Connects, hosts a room and its Steam lobby (marked once the game has written its lobby data), then goes to the airport.</summary>
    private void HostOnline(bool broadcastProperties = true)
    {
        PhotonNetwork.OfflineMode = false;
        PhotonNetwork.ConnectUsingSettings();
        Frames(3);
        PhotonNetwork.CreateRoom("network-room", new RoomOptions { BroadcastPropsChangeToAll = broadcastProperties });
        Frames(3);
        NetworkConnector.ChangeConnectionState(new InRoomState());
        lobby.CreateLobby(4);
        WaitForLobbyMarker();
        SceneManager.LoadScene("Airport");
        Frames(3);
    }

    private void WaitForLobbyMarker()
    {
        var clock = Stopwatch.StartNew();
        while (SteamMatchmaking.GetLobbyData(lobby.LobbySteamId, "JalletixAdmission") != "2" && clock.Elapsed < TimeSpan.FromSeconds(5))
            Frames(1);
    }

    private static void StartGame() => Object.FindAnyObjectByType<BoardingPass>().StartGame();

    private static object Room(string key) => PhotonNetwork.CurrentRoom.CustomProperties[key];

    public void Dispose()
    {
        while (Modal.Open.Count > modals)
            Modal.Open[^1].Close(0);
        lobby.LeaveLobby();
        Player.LeaveCurrentGame();
        Frames(2);
        PhotonNetwork.Disconnect();
        NetworkConnector.ChangeConnectionState(connection);
        // The island's loading screen holds the game's loading flag a while after the run has begun.
        var clock = Stopwatch.StartNew();
        while (LoadingScreenHandler.loading && clock.Elapsed < TimeSpan.FromSeconds(5))
            Frames(1);
        Frames(5);
        PhotonNetwork.OfflineMode = offline;
    }

    [Fact]
    public void AnOnlineHostsRunIsConfiguredAndAgreedAcrossTheRoom()
    {
        HostOnline();
        StartGame();
        RunTests.RunUntil(() => PrireVel.CurrentSegmentId != null);

        Assert.Equal("Beach", PrireVel.CurrentSegmentId);
        Assert.Contains("Beach > Tropics > Roots > Alpine > Mesa > Volcano > Citadel > Nadir", (string)Room(Configuration));
        // Every player's final manifest is ready, and the host commits to it naming itself and the room's actors.
        object[] ready = (object[])Room(State + "final-ready/1");
        string epoch = (string)ready[1];
        Assert.Contains(epoch, (string)Room(Configuration));
        Assert.Equal(new object[] { "1", epoch, ready[2], 1, new[] { 1 } }, (object[])Room(State + "final-commit"));
        // The generation cohort is the same room, each of its players ready in it.
        Assert.Equal(new object[] { "1", epoch, ready[2], new[] { 1 } }, (object[])Room(State + "generation/cohort"));
        Assert.Equal(Room(State + "generation/cohort"), Room(State + "generation/cohort-ready/1"));
        // The host's go certificate carries the contract every player reported ready with.
        object[] generationReady = (object[])Room(State + "generation/ready/1");
        object[] go = (object[])Room(State + "generation/go");
        Assert.Equal(epoch, go[0]);
        Assert.Equal(new object[] { generationReady[2], new[] { 1 } }, (object[])go[2]);
    }

    [Fact]
    public void APlayerHostingFromTheTitleStartsARunConfiguredInTheRoom()
    {
        Object.FindAnyObjectByType<MainMenuMainPage>().HostClicked();
        WaitForLobbyMarker();
        StartGame();
        RunTests.RunUntil(() => PrireVel.CurrentSegmentId != null);

        Assert.False(PhotonNetwork.CurrentRoom.IsOffline);
        Assert.Contains("Beach > Tropics > Roots > Alpine > Mesa > Volcano > Citadel > Nadir", (string)Room(Configuration));

        // Saved at the Tropics camp and left for the title, the hosted run comes back on Continue.
        RunTests.LightCampfire();
        Player.LeaveCurrentGame();
        RunTests.RunUntil(() => Object.FindAnyObjectByType<MainMenuMainPage>() && !PhotonNetwork.InRoom);
        Host.Program.RunFrames(10);
        Object.FindAnyObjectByType<MainMenuMainPage>().ContinueFromQuicksaveClicked();
        RunTests.RunUntil(() => PrireVel.CurrentSegmentId == "Tropics");
        Assert.Equal("Tropics", PrireVel.CurrentSegmentId);
    }

    /// <summary>Hosted from the title, the run climbs past Caldera, whose Peak campfire's marshmallows and backpack the host publishes in the room on the way in, up to the summit, into Nadir and back up through its gate.</summary>
    [Fact]
    public void AHostedRunPastCalderasPeakCampfireGoesThroughNadirsGateBackToTheSummit() =>
        SummitTests.ToNadirAndBackUp(() =>
        {
            Object.FindAnyObjectByType<MainMenuMainPage>().HostClicked();
            WaitForLobbyMarker();
            StartGame();
            RunTests.RunUntil(() => PrireVel.CurrentSegmentId != null);
        });

    [Fact]
    public void GeneratedObjectsTakeTheirViewIdsFromTheLibrarysBatches()
    {
        HostOnline();
        StartGame();
        RunTests.RunUntil(() => PrireVel.CurrentSegmentId != null);
        Transform map = Singleton<MapHandler>.Instance.transform.root;
        int[] initial = AssertBatchIsLive(0, map);
        // The Beach's campfire, placed by the zone's campfire spawner, is one of them.
        Assert.Contains(initial, id => PhotonView.Find(id).transform.parent.name == "Campfire Spawner" && PhotonView.Find(id).GetComponent<Campfire>());

        // The next zone is generated as the run enters it, in a batch of its own.
        RunTests.LightCampfire();
        int[] next = AssertBatchIsLive(1, map);
        Assert.Empty(initial.Intersect(next));
        // This player has applied both batches, each with the view paths the host published.
        object[] applied = (object[])((object[])Room(State + "view-ready/1"))[3];
        Assert.Equal(new[] { 0, 1 }, applied.Select(batch => (int)((object[])batch)[0]));
        Assert.Equal(((object[])Room(State + "view/000"))[4], ((object[])applied[0])[1]);
        Assert.Equal(((object[])Room(State + "view/001"))[4], ((object[])applied[1])[1]);
    }

    /// <summary>The batch's view ids, each that of a live view of the map.</summary>
    private static int[] AssertBatchIsLive(int batch, Transform map)
    {
        int[] ids = (int[])((object[])Room(State + "view/" + batch.ToString("000")))[5];
        Assert.NotEmpty(ids);
        foreach (int id in ids)
        {
            PhotonView view = PhotonView.Find(id);
            Assert.True(view, "view " + id);
            Assert.Equal(id, view.ViewID);
            Assert.Same(map, view.transform.root);
        }
        return ids;
    }

    [Fact]
    public void TheIslandLoadsOnlyOnceTheRoomEchoesTheSettingsWithEveryStateKeyCleared()
    {
        HostOnline();
        // A state key still on its way to the room when the settings are published is not cleared by them, and
        // holds the island back.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [State + "stale"] = new object[] { 1 } });
        StartGame();
        Frames(10);
        Assert.Equal("Airport", SceneManager.GetActiveScene().name);
        Assert.NotNull(Room(Configuration));

        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [State + "stale"] = Array.Empty<object>() });
        RunTests.RunUntil(() => PrireVel.CurrentSegmentId != null);
        Assert.Equal("Beach", PrireVel.CurrentSegmentId);
    }

    [Fact]
    public void ARoomThatDoesNotEchoPropertyChangesCannotStartTheIsland()
    {
        HostOnline(broadcastProperties: false);
        StartGame();
        Frames(5);
        Assert.Equal("Airport", SceneManager.GetActiveScene().name);
        Assert.False(PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(Configuration));
        Assert.Contains("The server does not confirm room settings. Island loading cannot start.", RunTests.Log());
    }

    [Fact]
    public void LeavingTheRoomBeforeItConfirmsTheSettingsStopsTheIslandLoad()
    {
        HostOnline();
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [State + "stale"] = new object[] { 1 } });
        StartGame();
        Frames(3);
        // The settings wait on the stale key when the host leaves; back in a room of that name, nothing loads.
        PhotonNetwork.LeaveRoom();
        Frames(3);
        PhotonNetwork.JoinOrCreateRoom("network-room", new RoomOptions(), null);
        Frames(5);
        Assert.Equal("Airport", SceneManager.GetActiveScene().name);
        Assert.Contains("changed before the room settings were confirmed.", RunTests.Log());
    }

    [Fact]
    public void SettingsNamingOtherCustomBiomesDisconnectTheRunStart()
    {
        HostOnline();
        StartGame();
        for (int frame = 0; frame < 100 && PhotonNetwork.IsMessageQueueRunning; frame++)
            Frames(1);
        // While the island loads, the room's settings turn to those of a host with other custom biomes.
        string settings = (string)Room(Configuration);
        int offset = 0;
        Field(settings, ref offset);
        int start = offset;
        string biomes = Field(settings, ref offset);
        string other = settings[..start] + biomes.Length + ":" + new string('0', biomes.Length) + settings[offset..];
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { [Configuration] = other });
        RunTests.RunUntil(() => !PhotonNetwork.IsConnected);

        Assert.False(PhotonNetwork.IsConnected);
        Assert.Null(PrireVel.CurrentSegmentId);
        Assert.Contains("The players have different custom biomes.", RunTests.Log());
    }

    /// <summary>One length-prefixed field of the room settings.</summary>
    private static string Field(string text, ref int offset)
    {
        int colon = text.IndexOf(':', offset);
        int length = int.Parse(text[offset..colon]);
        offset = colon + 1 + length;
        return text.Substring(colon + 1, length);
    }
}
