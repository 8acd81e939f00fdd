using System;
using System.IO;
using System.Text.RegularExpressions;
using JALLETIX.Library;
using UnityEngine.SceneManagement;
using Xunit;
using Object = UnityEngine.Object;

namespace JALLETIX.Tests;

/// <summary>
/// Quicksaves of a run on the library's layout: the campfire saves, Save and Quit leaves for the title, Continue on the
/// title's main page brings the run back.
/// </summary>
[Collection("Host")]
public sealed class QuicksaveTests : IDisposable
{
    public QuicksaveTests(HostFixture host) { }

    public void Dispose()
    {
        Player.LeaveCurrentGame();
        // Continue hosts online; the connection is closed again as the other tests found it.
        if (Photon.Pun.PhotonNetwork.IsConnected && !Photon.Pun.PhotonNetwork.OfflineMode)
            Photon.Pun.PhotonNetwork.Disconnect();
        Host.Program.RunFrames(5);
    }

    /// <summary>A run saved at the Tropics camp, then Save and Quit; the title reads the save (as edited) as it comes up.</summary>
    private static void SaveAtTropicsAndQuit(Func<string, string> edit)
    {
        RunTests.StartRun();
        RunTests.LightCampfire();
        Player.LeaveCurrentGame();
        File.WriteAllText(Peak.Quicksave.FilePath, edit(File.ReadAllText(Peak.Quicksave.FilePath)));
        Host.Program.RunFrames(10);
    }

    private static void Continue() => Object.FindAnyObjectByType<MainMenuMainPage>().ContinueFromQuicksaveClicked();

    [Fact]
    public void ContinueRebuildsTheSavedLayoutAndResumesAtItsCamp()
    {
        SaveAtTropicsAndQuit(text => text);
        Continue();
        RunTests.RunUntil(() => PrireVel.CurrentSegmentId == "Tropics");

        Assert.Equal("Tropics", PrireVel.CurrentSegmentId);
        Assert.Equal("Roots Segment", ThirdZone());
        // The continued run climbs on into Caldera, whose Peak campfire spawns its outputs, unspawned when saved.
        for (int camp = 0; camp < 4; camp++)
            RunTests.LightCampfire();
        Assert.Equal("Caldera", PrireVel.CurrentSegmentId);
        // Saved there and continued, the run comes back in Caldera under its own title.
        Player.LeaveCurrentGame();
        Host.Program.RunFrames(10);
        Continue();
        RunTests.RunUntil(() => PrireVel.CurrentSegmentId == "Caldera");
        Host.Program.RunFrames(10);
        Assert.Equal("CALDERA", GUIManager.instance.heroText.text);
    }

    [Fact]
    public void ASaveTheGameWroteWithoutTheLibraryIsRefusedWhileItsLayoutIsOn()
    {
        // The game alone writes no "jalletix" member.
        SaveAtTropicsAndQuit(text => text.Substring(0, text.IndexOf(",\"jalletix\":", StringComparison.Ordinal)) + "}");

        Assert.False(Object.FindAnyObjectByType<MainMenuMainPage>().m_continueButton.interactable);
        Assert.Contains("rejected the quicksave: the save uses the native layout.", RunTests.Log());
        Assert.Null(PrireVel.CurrentSegmentId);
        Assert.Equal("Title", SceneManager.GetActiveScene().name);
    }

    [Fact]
    public void ASaveOfAnotherLayoutIsRefused()
    {
        // The save names a layout revision this configuration does not rebuild, as one saved on another layout would.
        SaveAtTropicsAndQuit(text => Regex.Replace(text, "\"layoutRevision\":-?[0-9]+", "\"layoutRevision\":12345"));
        Continue();
        RunTests.RunUntil(() => RunTests.Log().Contains("rejected the quicksave: the rebuilt layout revision"));
        Host.Program.RunFrames(30);

        Assert.Contains("JALLETIX Library rejected the quicksave: the rebuilt layout revision", RunTests.Log());
        Assert.Null(PrireVel.CurrentSegmentId);
        Assert.Equal("Title", SceneManager.GetActiveScene().name);
    }

    private static string ThirdZone() => Zorro.Core.Singleton<MapHandler>.Instance.segments[2].segmentParent.name;
}
