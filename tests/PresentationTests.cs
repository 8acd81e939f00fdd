using System;
using System.Linq;
using JALLETIX.Library;
using UnityEngine;
using Xunit;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace JALLETIX.Tests;

/// <summary>
/// How the zones of a run present themselves: the map's fog, which moves with the published zones and follows a
/// custom biome's own fog origin, the terrain paint of the island and the summit's special day. Each test leaves the
/// run for the title.
/// </summary>
[Collection("Host")]
public sealed class PresentationTests : IDisposable
{
    public PresentationTests(HostFixture host) { }

    public void Dispose()
    {
        Player.LeaveCurrentGame();
        Host.Program.RunFrames(5);
    }

    [Fact]
    public void TheFogAndTheTerrainPaintFollowThePublishedZones()
    {
        RunTests.StartRun();
        OrbFogHandler fog = Singleton<OrbFogHandler>.Instance;
        // One fog origin per zone end of the climb; past each Caldera the climb stays inside the volcano, where the fog stays off.
        Assert.Equal(8, fog.origins.Length);
        Assert.All(fog.origins, origin => Assert.StartsWith("JALLETIX_FogOrigin_", origin.name));
        Assert.Equal(new[] { 5, 7 }, Enumerable.Range(0, 8).Where(i => fog.origins[i].disableFog));
        // The island's terrain is painted for the summit the layout ends at.
        Assert.Equal(TerrainBrush.BrushType.Peak, Object.FindAnyObjectByType<TerrainSplat>().lastBrush);

        RunTests.LightCampfire();
        Assert.Equal(1, fog.currentID);
        Assert.True(OrbFogHandler.IsFoggingCurrentSegment);
    }

    [Fact]
    public void ThePeakAtTheKilnsTopBringsTheSummitsSpecialDay()
    {
        SummitTests.ClimbToTheKiln();
        SpecialDayZone zone = RunTests.Zone("JALLETIX_005_Caldera_Volcano").Find("JALLETIX_PassivePeakSpecialDay_005").GetComponent<SpecialDayZone>();
        Assert.NotEqual(zone, SpecialDayManager.instance.currentZone);
        // Its bounds moved with the Peak to the Kiln's top.
        Transform statue = RunTests.Zone("JALLETIX_005_Caldera_Volcano").Find("JALLETIX_PassivePeak_005/AmuletScoutStatue");
        Assert.InRange(Vector3.Distance(zone.bounds.center, statue.position), 0f, 20f);
        // Up at the Peak the layout stands there, its special day's light takes over.
        Character.localCharacter.transform.position = zone.bounds.center;
        Host.Program.RunFrames(5);
        Assert.Equal(zone, SpecialDayManager.instance.currentZone);
        Assert.True(zone.specialLight.enabled);
    }

    [Fact]
    public void ACustomBiomesOwnFogOriginKeepsTheFogOffInIt()
    {
        try
        {
            HookedPropTests.EnterTheMeadow();
            Assert.Equal("tests/meadow", PrireVel.CurrentBiomeId);
            OrbFogHandler fog = Singleton<OrbFogHandler>.Instance;
            // The meadow's prefab carries its fog origin, authored with the fog off.
            Assert.True(fog.origins[fog.currentID].disableFog);
            Assert.False(OrbFogHandler.IsFoggingCurrentSegment);
        }
        finally { HookedPropTests.LeaveTheMeadow(); }
    }

    [Fact]
    public void AMeadowDressedAsTheRootsHasTheRootsSpecialDayWhileTheRunIsInIt()
    {
        try
        {
            // The meadow's native visual resolver takes the Roots with their default appearance, and with them the
            // special day of the island's Roots, which thickens the fog to 0.4.
            HookedPropTests.EnterTheMeadow();
            RunTests.RunUntil(() => SpecialDayManager.instance.currentZone);
            SpecialDayZone day = SpecialDayManager.instance.currentZone;
            Assert.Equal("JALLETIX_NativeSpecialDay", day.name);
            Assert.Equal(0.4f, AmbienceManager.instance.maxFog, 3);

            RunTests.LightCampfire();
            Assert.Equal("Tropics", PrireVel.CurrentSegmentId);
            Assert.NotEqual(day, SpecialDayManager.instance.currentZone);
            Assert.Equal(1f, AmbienceManager.instance.maxFog);
        }
        finally { HookedPropTests.LeaveTheMeadow(); }
    }

    [Fact]
    public void TheMeadowsStormBlowsOverTheScoutStandingInIt()
    {
        try
        {
            HookedPropTests.EnterTheMeadow();
            WindChillZone storm = Object.FindObjectsByType<WindChillZone>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Single(zone => zone.name == "__JALLETIX_NativeWeather");
            Character.localCharacter.transform.position = storm.windZoneBounds.center;
            RunTests.RunUntil(() => storm.windActive);
            Assert.True(storm.windActive);
            Assert.True(storm.localCharacterInsideBounds);
            // While the storm blows over the scout, its gust presentation plays.
            Host.Program.RunFrames(2);
            Assert.True(storm.transform.parent.Find("Gust/Root").GetComponent<ParticleSystem>().isPlaying);
        }
        finally { HookedPropTests.LeaveTheMeadow(); }
    }
}
