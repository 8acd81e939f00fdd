using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using JALLETIX.Library;
using Xunit;

namespace JALLETIX.Tests;

[Collection("Host")]
public sealed class EffectHookTests
{
    private static readonly BiomeId Biome = new("tests/biome");
    private readonly HostFixture host;
    public EffectHookTests(HostFixture host) => this.host = host;

    [Fact]
    public void HooksOutsideABiomeChangeNothing()
    {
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
    public void BadHooksMultipliersAndBiomeIdsAreRefused()
    {
        Assert.Throws<ArgumentNullException>(() => PrireVel.EmitEffect(null));
        Assert.Throws<ArgumentException>(() => PrireVel.StopEffects("two words"));
        Assert.Throws<ArgumentException>(() => PrireVel.EmitStinger(""));
        Assert.Throws<ArgumentException>(() => PrireVel.StopClimbSurface("a>b"));
        Assert.Throws<ArgumentOutOfRangeException>(() => PrireVel.EmitClimbSurface("rain", -1f, 1f));
        Assert.Throws<ArgumentOutOfRangeException>(() => PrireVel.EmitClimbSurface("rain", 1f, float.NaN));
        // A multiplier must survive the manifest's fixed-point encoding unchanged.
        Assert.Throws<ArgumentOutOfRangeException>(() => PrireVel.EmitClimbSurface("rain", 0.00001f, 1f));
        Assert.Throws<ArgumentException>(() => PrireVel.GetOccupiedEffectZoneCount(default, "rain"));
    }

    [Fact]
    public void ClimbSurfacesAndOccupancyRefuseOtherThreads()
    {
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
    public void AThrowingOccupancySubscriberIsLoggedAndTheRestStillRun()
    {
        var seen = new List<JalletixEffectZoneOccupancyChange>();
        Action<JalletixEffectZoneOccupancyChange> throwing = _ => throw new InvalidOperationException("subscriber broke");
        Action<JalletixEffectZoneOccupancyChange> recording = seen.Add;
        PrireVel.EffectZoneOccupancyChanged += throwing;
        PrireVel.EffectZoneOccupancyChanged += recording;
        try
        {
            // Occupancy is published only by a custom biome's effect zones; nothing public reaches it without one.
            typeof(Plugin).Assembly.GetType("JALLETIX.Library.AuthoringRuntime")
                .GetMethod("PublishEffectZoneOccupancy", BindingFlags.Static | BindingFlags.NonPublic)
                .Invoke(null, new object[] { Biome, "rain", 2 });
        }
        finally
        {
            PrireVel.EffectZoneOccupancyChanged -= throwing;
            PrireVel.EffectZoneOccupancyChanged -= recording;
        }
        JalletixEffectZoneOccupancyChange change = Assert.Single(seen);
        Assert.Equal(Biome, change.BiomeId);
        Assert.Equal("rain", change.Hook);
        Assert.True(change.IsInside);
        string log = File.ReadAllText(Path.Combine(host.GameFolder, "BepInEx", "LogOutput.log"));
        Assert.Contains("Effect-zone occupancy handler failed for biome 'tests/biome' hook 'rain'", log);
    }
}
