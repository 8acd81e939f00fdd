/*
 * Checks the PrireVel hooks that start and stop a biome's effects, stingers and climb surfaces by
 * hook name. Each call returns how many objects it affected. Outside a biome every call counts
 * zero. Inside, the tests enter the meadow through HookedPropTests, find the authored component
 * and check its Unity state before and after each call. Argument checks, the main-thread
 * requirement and the zone-occupancy event are covered too. Each test that enters the meadow
 * leaves it in finally, and the event test also unsubscribes its handlers there.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using JALLETIX.Library;
using UnityEngine;
using Xunit;

namespace JALLETIX.Tests;

[Collection("Host")]
public sealed class EffectHookTests
{
    /// <summary>
    /// A well-formed biome id that no test enters, so its zone count stays zero even while the
    /// scout stands in the meadow.
    /// </summary>
    private static readonly BiomeId Biome = new("tests/biome");
    private readonly HostFixture host;
    public EffectHookTests(HostFixture host) => this.host = host;

    [Fact]
    public void HooksOutsideABiomeChangeNothing()
    {
        // With no biome loaded, each hook answers 0 instead of throwing, the overload that takes
        // multipliers included.
        Assert.Equal(0, PrireVel.EmitEffect("rain"));
        Assert.Equal(0, PrireVel.StopEffects("rain"));
        Assert.Equal(0, PrireVel.EmitStinger("rain"));
        Assert.Equal(0, PrireVel.StopStingers("rain"));
        Assert.Equal(0, PrireVel.EmitClimbSurface("rain"));
        Assert.Equal(0, PrireVel.EmitClimbSurface("rain", 2f, 0.5f));
        Assert.Equal(0, PrireVel.StopClimbSurface("rain"));
        Assert.Equal(0, PrireVel.GetOccupiedEffectZoneCount(Biome, "rain"));
    }

    [Fact]
    public void AnEffectOfTheCurrentBiomePlaysAndStopsByItsHook()
    {
        HookedPropTests.EnterTheMeadow();
        try
        {
            // The rain particle system hangs off the Root of the meadow's effect authoring, not
            // off the authoring object itself.
            ParticleSystem rain = UnityEngine.Object.FindAnyObjectByType<JalletixEffectAuthoring>().Root.GetComponent<ParticleSystem>();
            // Hooks match by exact case.
            Assert.Equal(0, PrireVel.EmitEffect("Rain"));
            // A count of 1 means the meadow has one effect on this hook, and that effect is now
            // playing.
            Assert.Equal(1, PrireVel.EmitEffect("rain"));
            Assert.True(rain.isPlaying);
            Assert.Equal(1, PrireVel.StopEffects("rain"));
            Assert.False(rain.isPlaying);
            // Only playing effects are counted as stopped.
            Assert.Equal(0, PrireVel.StopEffects("rain"));
        }
        finally { HookedPropTests.LeaveTheMeadow(); }
    }

    [Fact]
    public void AStingerOfTheCurrentBiomePlaysOnTheLocalMusicRouteAndStopsByItsHook()
    {
        HookedPropTests.EnterTheMeadow();
        try
        {
            AudioSource sting = UnityEngine.Object.FindAnyObjectByType<JalletixBiomeStingerAuthoring>().GetComponent<AudioSource>();
            Assert.Equal(1, PrireVel.EmitStinger("rain"));
            Assert.True(sting.isPlaying);
            // The stinger must share the main music's mixer group, so it follows the local music
            // volume.
            Assert.Same(UnityEngine.Object.FindAnyObjectByType<AmbienceAudio>().mainMusic.outputAudioMixerGroup, sting.outputAudioMixerGroup);
            Assert.Equal(1, PrireVel.StopStingers("rain"));
            Assert.False(sting.isPlaying);
        }
        finally { HookedPropTests.LeaveTheMeadow(); }
    }

    [Fact]
    public void AClimbSurfaceOfTheCurrentBiomeTakesItsRulesByHookAndGivesThemBack()
    {
        HookedPropTests.EnterTheMeadow();
        try
        {
            ClimbModifierSurface wall = UnityEngine.Object.FindAnyObjectByType<JalletixClimbSurfaceAuthoring>().GetComponent<ClimbModifierSurface>();
            // Before any hook the wall's multipliers are neutral, (1, 1).
            Assert.Equal((1f, 1f), (wall.staminaUsageMultiplier, wall.speedMultiplier));
            // The overload with no multipliers leaves stamina at 3 and speed at 2 here; the
            // explicit overload then overwrites them with the given pair.
            Assert.Equal(1, PrireVel.EmitClimbSurface("rain"));
            Assert.Equal((3f, 2f), (wall.staminaUsageMultiplier, wall.speedMultiplier));
            Assert.Equal(1, PrireVel.EmitClimbSurface("rain", 0.5f, 4f));
            Assert.Equal((0.5f, 4f), (wall.staminaUsageMultiplier, wall.speedMultiplier));
            // Stopping puts back the (1, 1) the wall had before; a second stop finds nothing
            // applied and returns 0.
            Assert.Equal(1, PrireVel.StopClimbSurface("rain"));
            Assert.Equal((1f, 1f), (wall.staminaUsageMultiplier, wall.speedMultiplier));
            Assert.Equal(0, PrireVel.StopClimbSurface("rain"));
        }
        finally { HookedPropTests.LeaveTheMeadow(); }
    }

    [Fact]
    public void BadHooksMultipliersAndBiomeIdsAreRefused()
    {
        // Null is refused as null. Empty hooks and hooks with a space or '>' are refused as bad
        // arguments. Negative and NaN multipliers are out of range.
        Assert.Throws<ArgumentNullException>(() => PrireVel.EmitEffect(null));
        Assert.Throws<ArgumentException>(() => PrireVel.StopEffects("two words"));
        Assert.Throws<ArgumentException>(() => PrireVel.EmitStinger(""));
        Assert.Throws<ArgumentException>(() => PrireVel.StopClimbSurface("a>b"));
        Assert.Throws<ArgumentOutOfRangeException>(() => PrireVel.EmitClimbSurface("rain", -1f, 1f));
        Assert.Throws<ArgumentOutOfRangeException>(() => PrireVel.EmitClimbSurface("rain", 1f, float.NaN));
        // A multiplier must survive the manifest's fixed-point encoding unchanged.
        Assert.Throws<ArgumentOutOfRangeException>(() => PrireVel.EmitClimbSurface("rain", 0.00001f, 1f));
        // The default BiomeId is not a valid biome, so occupancy queries refuse it.
        Assert.Throws<ArgumentException>(() => PrireVel.GetOccupiedEffectZoneCount(default, "rain"));
    }

    [Fact]
    public void ClimbSurfacesAndOccupancyRefuseOtherThreads()
    {
        // The exceptions are caught on the other thread and checked only after Join, which makes
        // the thread's writes visible here.
        Exception climb = null, occupancy = null;
        var other = new Thread(() =>
        {
            climb = Record.Exception(() => PrireVel.EmitClimbSurface("rain"));
            occupancy = Record.Exception(() => PrireVel.GetOccupiedEffectZoneCount(Biome, "rain"));
        });
        other.Start();
        other.Join();
        Assert.IsType<InvalidOperationException>(climb);
        Assert.IsType<InvalidOperationException>(occupancy);
    }

    [Fact]
    public void ZoneOccupancyIsCountedAndAThrowingSubscriberIsLoggedWhileTheRestStillRun()
    {
        var seen = new List<JalletixEffectZoneOccupancyChange>();
        // The throwing handler is added first, so the recording handler still being called shows
        // that one failing subscriber does not stop the rest.
        Action<JalletixEffectZoneOccupancyChange> throwing = _ => throw new InvalidOperationException("subscriber broke");
        Action<JalletixEffectZoneOccupancyChange> recording = seen.Add;
        PrireVel.EffectZoneOccupancyChanged += throwing;
        PrireVel.EffectZoneOccupancyChanged += recording;
        var meadow = new BiomeId("tests/meadow");
        try
        {
            // The meadow's zone spans the whole segment, so the scout is inside it there.
            HookedPropTests.EnterTheMeadow();
            // Occupancy is raised during frames, so the test waits for the first change, entering
            // the zone.
            RunTests.RunUntil(() => seen.Count != 0);
            Assert.Equal(1, PrireVel.GetOccupiedEffectZoneCount(meadow, "rain"));
            Assert.Equal(0, PrireVel.GetOccupiedEffectZoneCount(Biome, "rain"));
        }
        finally
        {
            HookedPropTests.LeaveTheMeadow();
            PrireVel.EffectZoneOccupancyChanged -= throwing;
            PrireVel.EffectZoneOccupancyChanged -= recording;
        }
        // Entering gives a count of 1 and leaving gives 0, both for the meadow's "rain" hook. Only
        // the first change is checked as inside.
        Assert.Equal(new[] { 1, 0 }, seen.Select(change => change.OccupiedZoneCount));
        Assert.All(seen, change => Assert.Equal((meadow, "rain"), (change.BiomeId, change.Hook)));
        Assert.True(seen[0].IsInside);
        // The thrown handler's failure is read from the BepInEx log, where it is written with the
        // biome and hook.
        string log = File.ReadAllText(Path.Combine(host.GameFolder, "BepInEx", "LogOutput.log"));
        Assert.Contains("Effect-zone occupancy handler failed for biome 'tests/meadow' hook 'rain'", log);
    }
}
