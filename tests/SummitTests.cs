using System;
using BepInEx;
using JALLETIX.Library;
using UnityEngine;
using Xunit;
using Zorro.Core;
using Object = UnityEngine.Object;

namespace JALLETIX.Tests;

/// <summary>Another mod's plug-in whose Awake deploys the layout "Nadir Run": past the Kiln, Nadir, then the meadow biome.</summary>
[BepInPlugin("jalletix.tests.nadir", "JALLETIX Nadir test plug-in", "1.0.0")]
public sealed class NadirTestPlugin : BaseUnityPlugin
{
    private void Awake() =>
        PrireVel.DeployLayout(new LayoutDefinition(new LayoutId("tests/nadir-run"), "Nadir Run", "1", new[] { "Beach", "Volcano", "Nadir", "tests/meadow" }));
}

/// <summary>
/// The top of the climb and what stands in the zones on the way, in a run driven as a player drives it: past the
/// Kiln the layout's Peaks lead on, their campfires and statues worked as the scouts work them.
/// </summary>
[Collection("Host")]
public sealed class SummitTests : IDisposable
{
    public SummitTests(HostFixture host) { }

    public void Dispose()
    {
        Player.LeaveCurrentGame();
        Host.Program.RunFrames(5);
    }

    /// <summary>From the beach over six campfires to the Kiln, then over the Peak the layout stands at its top.</summary>
    internal static void ClimbToTheKiln()
    {
        RunTests.StartRun();
        for (int zone = 0; zone < 6; zone++)
            RunTests.LightCampfire();
    }

    /// <summary>The scout takes up an amulet of the kind, as picking one up leaves it in hand.</summary>
    private static void Hold(string kind)
    {
        Character scout = Character.localCharacter;
        Item amulet = Photon.Pun.PhotonNetwork.Instantiate(kind, scout.transform.position, Quaternion.identity).GetComponent<Item>();
        amulet.SetState(ItemState.Held, scout);
        scout.data.currentItem = amulet;
    }

    [Fact]
    public void PastTheKilnTheLayoutsPeaksLeadOnToTheSummitItOwns()
    {
        ClimbToTheKiln();
        Assert.Equal("Volcano", PrireVel.CurrentSegmentId);
        PeakHandler summit = Object.FindAnyObjectByType<PeakHandler>(FindObjectsInactive.Include);
        Assert.False(summit.gameObject.activeInHierarchy);

        // The Kiln has no campfire of its own: the layout stands a Peak at its top, whose campfire leads on.
        RunTests.LightCampfire();
        Assert.Equal("Gloom", PrireVel.CurrentSegmentId);
        RunTests.LightCampfire();
        Assert.Equal("Citadel", PrireVel.CurrentSegmentId);
        // The layout's last Peak is the island's summit, standing in the run now.
        Assert.True(summit.gameObject.activeInHierarchy);

        // The end cutscene reveals the summit where the layout placed it, not the island's fourth zone.
        summit.transform.parent.gameObject.SetActive(false);
        summit.PrepareEndCutscene();
        Assert.True(summit.gameObject.activeInHierarchy);
        // Scouts sent to the Peak land at the summit the layout owns.
        MapHandler.JumpToSegment(Segment.Peak);
        Host.Program.RunFrames(10);
        Assert.InRange(Vector3.Distance(Character.localCharacter.transform.position, summit.transform.position), 0f, 50f);
    }

    [Fact]
    public void FourAmuletsBestowedAtTheSummitOpenNadirWhoseGateLeadsBackUp() => ToNadirAndBackUp(RunTests.StartRun);

    /// <summary>The run begun by startRun climbs to the summit, where four amulets bestowed open Nadir, whose gate leads back up.</summary>
    internal static void ToNadirAndBackUp(Action startRun)
    {
        startRun();
        for (int zone = 0; zone < 8; zone++)
            RunTests.LightCampfire();
        PeakHandler summit = Object.FindAnyObjectByType<PeakHandler>();
        Peak.ScoutStatue statue = summit.GetComponentInChildren<Peak.ScoutStatue>();
        Campfire summitFire = summit.GetComponentInChildren<Campfire>();
        Character scout = Character.localCharacter;
        scout.transform.position = statue.transform.position + Vector3.back;
        // Before Nadir the summit asks for the scouts' honour: its campfire stays cold until the statue holds the four amulets.
        Assert.False(summitFire.IsConstantlyInteractable(scout));
        foreach (string kind in new[] { "Amulet_Fire", "Amulet_Stone", "Amulet_Water", "Amulet_Wind" })
        {
            Hold(kind);
            Assert.True(statue.IsConstantlyInteractable(scout));
            statue.Interact_CastFinished(scout);
            // The bestowed amulet is used up from the scout's hand.
            RunTests.RunUntil(() => !scout.data.currentItem);
        }
        Assert.Equal(new[] { 0, 1, 2, 3 }, statue.hasAmulets);
        // Empty-handed, the scout takes the statue's reward: its chest gives its one item at the statue, and the run goes on.
        statue.Interact_CastFinished(scout);
        RunTests.RunUntil(() => summitFire.IsConstantlyInteractable(scout));
        Assert.Single(Object.FindObjectsByType<Item>(FindObjectsSortMode.None), item => item.transform.position == statue.gemSpot.position);
        Assert.True(summitFire.IsConstantlyInteractable(scout));
        // The summit's campfire leads on to Nadir, below the island, where the gate stands ready.
        RunTests.LightCampfire();
        Assert.Equal("Nadir", PrireVel.CurrentSegmentId);
        // The scouts walk in at its lift, where Nadir's title greets them.
        MapHandler map = Singleton<MapHandler>.Instance;
        scout.transform.position = map.segments[map.currentSegment].reconnectSpawnPos.position;
        RunTests.RunUntil(() => GUIManager.instance.heroText.text == "NADIR");
        Assert.Equal("NADIR", GUIManager.instance.heroText.text);
        PeakGatePortal gate = Object.FindAnyObjectByType<PeakGatePortal>();
        scout.transform.position = gate.transform.position + Vector3.back;
        Assert.True(gate.IsInteractible(scout));
        // Nadir ends the layout: its gate takes the scouts back up to the summit, where the run is won.
        gate.Interact_CastFinished(scout);
        Host.Program.RunFrames(10);
        Assert.InRange(Vector3.Distance(scout.transform.position, summit.transform.position), 0f, 50f);
        // Back at the summit the run stays there: a flare lit on it calls the helicopter, and the run is won.
        Host.Program.RunFrames(60);
        Assert.Equal("Citadel", PrireVel.CurrentSegmentId);
        Flare flare = new GameObject("Flare").AddComponent<Flare>();
        flare.transform.position = summit.transform.position;
        flare.lit = true;
        Host.Program.RunFrames(2);
        Assert.True(flare.triggeredHelicopter);
    }

    [Fact]
    public void ANadirWithinTheLayoutLeadsThroughItsGateIntoTheNextZone()
    {
        Transform row = RunTests.GoToTheKiosk().ascentTitle.transform.parent;
        try
        {
            // The test plug-in's layout is the second choice after the configured one.
            row.Find("JALLETIX Layout Next").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            row.Find("JALLETIX Layout Next").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            Object.FindAnyObjectByType<BoardingPass>().StartGame();
            RunTests.RunUntil(() => PrireVel.CurrentSegmentId != null);
            for (int zone = 0; zone < 3; zone++)
                RunTests.LightCampfire();
            Assert.Equal("Nadir", PrireVel.CurrentSegmentId);
            PeakGatePortal gate = Object.FindAnyObjectByType<PeakGatePortal>();
            Character scout = Character.localCharacter;
            scout.transform.position = gate.transform.position + Vector3.back;
            gate.Interact_CastFinished(scout);
            RunTests.RunUntil(() => PrireVel.CurrentBiomeId == "tests/meadow");
            Assert.Equal("tests/meadow", PrireVel.CurrentBiomeId);
        }
        finally
        {
            Player.LeaveCurrentGame();
            Host.Program.RunFrames(5);
            row = RunTests.GoToTheKiosk().ascentTitle.transform.parent;
            row.Find("JALLETIX Layout Previous").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
            row.Find("JALLETIX Layout Previous").GetComponent<UnityEngine.UI.Button>().onClick.Invoke();
        }
    }

    [Fact]
    public void TheRootsAreGeneratedWithTheirSporesAtTheCorrectedCount()
    {
        RunTests.StartRun();
        RunTests.LightCampfire();
        RunTests.LightCampfire();
        Transform spores = RunTests.Zone("JALLETIX_002_Roots").Find("Roots Segment/PlateauProps/- Cave Mania Variant/SporeShrooms (1)");
        // The island authors 100200 spore mushrooms there; the zone is generated with 100.
        Assert.Equal(100, spores.GetComponent<PropSpawner>().nrOfSpawns);
    }
}
