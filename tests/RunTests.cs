using System;
using System.Linq;
using JALLETIX.Library;
using UnityEngine;
using Xunit;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace JALLETIX.Tests;

/// <summary>
/// Runs of the map, driven as a player drives them: Play on the title, START at the airport kiosk, the campfires
/// of the climb. Each test leaves the run for the title again.
/// </summary>
[Collection("Host")]
public sealed class RunTests : IDisposable
{
    public RunTests(HostFixture host) { }

    /// <summary>Play, then START at the kiosk; frames until the island's run stands in a ready segment.</summary>
    internal static void StartRun()
    {
        GoToTheKiosk().StartGame();
        RunUntil(() => PrireVel.CurrentSegmentId != null);
    }

    /// <summary>Play on the title; frames until the airport's kiosk with its boarding pass is up.</summary>
    internal static BoardingPass GoToTheKiosk()
    {
        Object.FindAnyObjectByType<MainMenuMainPage>().PlayClicked();
        RunUntil(() => Object.FindAnyObjectByType<BoardingPass>());
        Host.Program.RunFrames(2);
        return Object.FindAnyObjectByType<BoardingPass>();
    }

    /// <summary>The host's campfire command: the scout lights the campfire of the zone the run is in; frames until the next segment is ready.</summary>
    internal static void LightCampfire()
    {
        MapHandler map = Singleton<MapHandler>.Instance;
        int from = map.currentSegment;
        Host.Program.LightCampfire();
        RunUntil(() => map.currentSegment == from + 1 && PrireVel.CurrentSegmentId != null);
        Host.Program.RunFrames(60);
    }

    /// <summary>A zone of the published layout, placed under the map's global parent; null once released.</summary>
    internal static Transform Zone(string name) => Singleton<MapHandler>.Instance.globalParent.Find(name);

    internal static void RunUntil(Func<bool> done)
    {
        for (int frame = 0; frame < 3000 && !done(); frame++)
            Host.Program.RunFrames(1);
    }

    public void Dispose()
    {
        Player.LeaveCurrentGame();
        Host.Program.RunFrames(5);
    }

    [Fact]
    public void RunStartPublishesTheLibraryLayoutToTheGamesMap()
    {
        StartRun();

        Assert.Equal("Beach", PrireVel.CurrentSegmentId);
        Assert.Equal("peak/biome-type/0", PrireVel.CurrentBiomeId);
        // Beach > Tropics > Roots > Alpine > Mesa > Volcano > Citadel > Nadir, the Kiln's lower zones included.
        Assert.Equal(new[] { "Beach", "Tropics", "Roots", "Alpine", "Mesa", "Caldera", "Volcano", "Gloom", "Citadel", "Nadir" },
            Singleton<MapHandler>.Instance.segments.Select(segment => segment.segmentParent.name.Replace(" Segment", "")));
    }

    [Fact]
    public void WithTheLayoutOrderTurnedOffAtTheKioskTheRunKeepsTheIslandsOwnLayout()
    {
        BoardingPass pass = GoToTheKiosk();
        pass.ascentTitle.transform.parent.Find("JALLETIX Order Toggle").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        pass.StartGame();
        RunUntil(() => PrireVel.CurrentSegmentId != null);

        Assert.Equal("Beach", PrireVel.CurrentSegmentId);
        Assert.Equal(new[] { "Beach", "Tropics", "Alpine", "Caldera", "Volcano" },
            Singleton<MapHandler>.Instance.segments.Select(segment => segment.segmentParent.name.Replace(" Segment", "")));
    }

    [Fact]
    public void ARunStartsInANativeSegmentBeyondTheBeachAndMeetsNadirAfterIt()
    {
        // The layout plug-in's "Native Run" is the third choice on the pass; the choice goes back after the run.
        ChooseOnThePass(GoToTheKiosk(), "JALLETIX Layout Next").StartGame();
        try
        {
            RunUntil(() => PrireVel.CurrentSegmentId != null);
            Assert.Equal("Tropics", PrireVel.CurrentSegmentId);
            Assert.Equal(new[] { "Tropics", "Alpine", "Nadir" },
                Singleton<MapHandler>.Instance.segments.Select(segment => segment.segmentParent.name.Replace(" Segment", "")));
        }
        finally
        {
            Player.LeaveCurrentGame();
            Host.Program.RunFrames(5);
            ChooseOnThePass(GoToTheKiosk(), "JALLETIX Layout Previous");
        }
    }

    [Fact]
    public void TheIslandsVariationsAreChoicesOnTheMapTabAndTheChosenLookIsTheNextRuns()
    {
        // The title's Map tab is read before the island has loaded this session; a change there writes the whole settings file.
        MenuTests.LeaveAirport();
        Host.Program.OpenSettings();
        Host.Program.SetRow("Light Map Minimum = 26");
        Host.Program.SetRow("Light Map Minimum = 25");
        Host.Program.PressBack();
        Host.Program.PressBack();
        // Once the island has loaded, the pause menu's Map tab lists the Alpine's looks; Pattern brings its pattern row.
        StartRun();
        Host.Program.OpenSettings();
        Host.Program.SetRow("Alpine = Pattern");
        Host.Program.SetRow("Alpine pattern = ");
        Host.Program.SetRow("Alpine = Gully");
        Player.LeaveCurrentGame();
        Host.Program.RunFrames(5);
        try
        {
            // The layout plug-in's "Native Run" climbs from the Tropics into the Alpine.
            ChooseOnThePass(GoToTheKiosk(), "JALLETIX Layout Next").StartGame();
            RunUntil(() => PrireVel.CurrentSegmentId != null);
            LightCampfire();
            Assert.True(Zone("JALLETIX_001_Alpine").Find("Alpine Segment/Looks/Gully").gameObject.activeSelf);
            Assert.False(Zone("JALLETIX_001_Alpine").Find("Alpine Segment/Looks/Ridge").gameObject.activeSelf);
        }
        finally
        {
            Player.LeaveCurrentGame();
            Host.Program.RunFrames(5);
            ChooseOnThePass(GoToTheKiosk(), "JALLETIX Layout Previous");
            MenuTests.LeaveAirport();
            Host.Program.OpenSettings();
            Host.Program.SetRow("Alpine = Random");
            Host.Program.PressBack();
            Host.Program.PressBack();
        }
    }

    private static BoardingPass ChooseOnThePass(BoardingPass pass, string button)
    {
        for (int i = 0; i < 3; i++)
            pass.ascentTitle.transform.parent.Find(button).GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        return pass;
    }

    [Fact]
    public void CampfiresMoveTheRunOnGeneratingAheadAndReleasingOldZones()
    {
        StartRun();
        // The Beach's background preparation falls due while the campfire moves the run on.
        System.Threading.Thread.Sleep(2500);
        LightCampfire();
        Assert.Equal("Tropics", PrireVel.CurrentSegmentId);
        // Zones ahead stay off until the run enters them.
        Assert.False(Zone("JALLETIX_002_Roots").gameObject.activeSelf);

        // A player who waits more than two seconds of real time before the campfire has the next zone prepared in the background.
        System.Threading.Thread.Sleep(2500);
        Host.Program.RunFrames(60);
        Assert.Contains("Preparing layout position 3 in the background.", Log());
        LightCampfire();
        Assert.Equal("Roots", PrireVel.CurrentSegmentId);
        Assert.True(Zone("JALLETIX_002_Roots").gameObject.activeSelf);
        // Zones older than the previous one are released: the Beach goes, the Tropics stay.
        RunUntil(() => Zone("JALLETIX_000_Beach") == null);
        Assert.Null(Zone("JALLETIX_000_Beach"));
        Assert.NotNull(Zone("JALLETIX_001_Tropics"));
    }

    [Fact]
    public void MountainProgressAndTitlesFollowThePublishedLayout()
    {
        StartRun();
        MountainProgressHandler progress = Singleton<MountainProgressHandler>.Instance;
        // One progress point per zone, each with its role's title, the summit after the last Peak.
        Assert.Equal(new[] { "THE SHORE", "TROPICS", "TROPICS", "ALPINE", "ALPINE", "CALDERA", "THE KILN", "CALDERA", "THE KILN", "THE SUMMIT" },
            progress.progressPoints.Take(10).Select(point => point.title));

        LightCampfire();
        Assert.Equal("TROPICS", GUIManager.instance.heroText.text);
        LightCampfire();
        Assert.Equal(2, progress.maxProgressPointReached);
        Assert.False(progress.progressPoints[3].Reached);
    }

    [Fact]
    public void OffDirect3D11EachZoneIsLitByTheBakedMapMovedToIt()
    {
        StartRun();
        LightCampfire();
        LightCampfire();
        // The Roots are placed one zone further on than where the island authors them.
        LightVolume volume = LightVolume.Instance();
        Vector3 moved = Zone("JALLETIX_002_Roots").position - Singleton<MapHandler>.Instance.variantSegments[0].segmentParent.transform.parent.position;
        Assert.Same(volume.lightMapData.Uncompressed, Shader.GetGlobalTexture(Shader.PropertyToID("_LightMap")));
        Assert.Equal(volume.gridOffset + moved, (Vector3)Shader.GetGlobalVector(Shader.PropertyToID("_GridOffset")));
        Assert.Contains("light volumes use the baked map as a fallback", Log());
    }

    internal static string Log()
    {
        using var reader = new System.IO.StreamReader(new System.IO.FileStream(System.IO.Path.Combine(BepInEx.Paths.BepInExRootPath, "LogOutput.log"),
            System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite));
        return reader.ReadToEnd();
    }
}
