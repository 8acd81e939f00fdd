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
        Object.FindAnyObjectByType<MainMenuMainPage>().PlayClicked();
        Host.Program.RunFrames(10);
        Object.FindAnyObjectByType<BoardingPass>().StartGame();
        RunUntil(() => PrireVel.CurrentSegmentId != null);
    }

    /// <summary>The scout walks to the current segment's campfire and lights it; frames until the next segment is ready.</summary>
    internal static void LightCampfire()
    {
        MapHandler map = Singleton<MapHandler>.Instance;
        int from = map.currentSegment;
        Campfire campfire = map.segments[from].segmentCampfire.GetComponentInChildren<Campfire>();
        Character.localCharacter.transform.position = campfire.transform.position + Vector3.back * 2f;
        campfire.Interact_CastFinished(Character.localCharacter);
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
    public void CampfiresMoveTheRunOnGeneratingAheadAndReleasingOldZones()
    {
        StartRun();
        LightCampfire();
        Assert.Equal("Tropics", PrireVel.CurrentSegmentId);
        // Each zone is generated as the run enters it.
        Assert.False(Zone("JALLETIX_002_Roots").gameObject.activeSelf);

        LightCampfire();
        Assert.Equal("Roots", PrireVel.CurrentSegmentId);
        Assert.True(Zone("JALLETIX_002_Roots").gameObject.activeSelf);
        // Zones older than the previous one are released: the Beach goes, the Tropics stay.
        RunUntil(() => Zone("JALLETIX_000_Beach") == null);
        Assert.Null(Zone("JALLETIX_000_Beach"));
        Assert.NotNull(Zone("JALLETIX_001_Tropics"));
    }
}
