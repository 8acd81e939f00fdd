using System;
using System.Collections.Generic;
using JALLETIX.Library;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace JALLETIX.Tests;

[Collection("Host")]
public sealed class HookedPropTests
{
    public HookedPropTests(HostFixture host) { }

    private static void PressOnPass(string button)
    {
        Transform row = Object.FindAnyObjectByType<BoardingPass>().ascentTitle.transform.parent;
        row.Find(button).GetComponent<Button>().onClick.Invoke();
    }

    private static void ToAirport()
    {
        SceneManager.LoadScene("Title");
        Host.Program.RunFrames(2);
        Object.FindAnyObjectByType<MainMenuMainPage>().PlayClicked();
        Host.Program.RunFrames(10);
    }

    private static void SetLazyGeneration(string value)
    {
        SceneManager.LoadScene("Title");
        Host.Program.RunFrames(2);
        Host.Program.OpenSettings();
        Host.Program.PressTab("JALLETIX Configuration");
        Host.Program.SetRow("Lazy Generation = " + value);
    }

    /// <summary>The test plug-in's layout "Meadow Run" (Beach, then the meadow biome), chosen on the pass; its first campfire lit.</summary>
    internal static void EnterTheMeadow()
    {
        ToAirport();
        PressOnPass("JALLETIX Layout Next");
        Object.FindAnyObjectByType<BoardingPass>().StartGame();
        RunTests.RunUntil(() => PrireVel.CurrentSegmentId != null);
        RunTests.LightCampfire();
    }

    /// <summary>Save and quit; then the configured layout is chosen on the pass again, for the runs after this one.</summary>
    internal static void LeaveTheMeadow()
    {
        Player.LeaveCurrentGame();
        Host.Program.RunFrames(5);
        ToAirport();
        PressOnPass("JALLETIX Layout Previous");
        Player.LeaveCurrentGame();
        Host.Program.RunFrames(5);
    }

    [Fact]
    public void PropsOfTheCurrentRunAreListedByHookAndAnnounced()
    {
        var added = new List<JALLETIXHookedProp>();
        var removing = new List<JALLETIXHookedProp>();
        Action<JALLETIXHookedProp> onAdded = added.Add, onRemoving = removing.Add;
        PrireVel.HookedPropAdded += onAdded;
        PrireVel.HookedPropRemoving += onRemoving;
        // With lazy generation off the meadow is generated at the run's start, while the run stands on the Beach.
        SetLazyGeneration("Off");
        try
        {
            EnterTheMeadow();
            Assert.Equal("tests/meadow", PrireVel.CurrentBiomeId);
            JALLETIXHookedProp lantern = Assert.Single(PrireVel.HookedProps);
            Assert.Equal("lantern", lantern.Hook);
            Assert.Same(lantern, Assert.Single(PrireVel.GetHookedProps("lantern")));
            Assert.Empty(PrireVel.GetHookedProps("Lantern"));
            Assert.Same(lantern, Assert.Single(added));
            // The meadow's lantern has no generation target.
            Assert.Equal(0, PrireVel.RequestPropGeneration("lantern"));
        }
        finally
        {
            LeaveTheMeadow();
            SetLazyGeneration("On");
            PrireVel.HookedPropAdded -= onAdded;
            PrireVel.HookedPropRemoving -= onRemoving;
        }
        Assert.Single(removing);
        Assert.Empty(PrireVel.HookedProps);
    }

    [Fact]
    public void RequestedGenerationOfAHookedTargetRegeneratesItAndTheRunGoesOn()
    {
        try
        {
            EnterTheMeadow();
            Transform spawner = Object.FindAnyObjectByType<JalletixHookedPropGenerationAuthoring>().transform.Find("Spawner");
            Transform rock = spawner.GetChild(0);
            Assert.Equal(1, PrireVel.RequestPropGeneration("rocks"));
            RunTests.RunUntil(() => !rock);
            Host.Program.RunFrames(60);
            // The spawner's rocks were generated anew, and the run stands in the meadow still.
            Assert.False(rock);
            Assert.Equal(3, spawner.childCount);
            Assert.Equal("tests/meadow", PrireVel.CurrentBiomeId);
            // Saved and quit there, Continue brings the run back to the meadow, whose rocks are rebuilt to be asked for again.
            Player.LeaveCurrentGame();
            Host.Program.RunFrames(10);
            Object.FindAnyObjectByType<MainMenuMainPage>().ContinueFromQuicksaveClicked();
            RunTests.RunUntil(() => PrireVel.CurrentBiomeId == "tests/meadow");
            Host.Program.RunFrames(60);
            Assert.Equal("tests/meadow", PrireVel.CurrentBiomeId);
            Assert.Equal(1, PrireVel.RequestPropGeneration("rocks"));
            // Its campfire, lit while that generation runs, moves the run on once it is done.
            RunTests.LightCampfire();
            Assert.NotEqual("tests/meadow", PrireVel.CurrentBiomeId);
        }
        finally { LeaveTheMeadow(); }
    }

    [Fact]
    public void BeforeARunNoPropsAreHookedAndNoGenerationIsRequested()
    {
        Assert.Empty(PrireVel.HookedProps);
        Assert.Empty(PrireVel.GetHookedProps("lantern"));
        Assert.Equal(0, PrireVel.RequestPropGeneration("lantern"));
    }

    [Fact]
    public void ListingPropsOfABadHookIsRefused()
    {
        Assert.Throws<ArgumentNullException>(() => PrireVel.GetHookedProps(null));
        Assert.Throws<ArgumentException>(() => PrireVel.GetHookedProps(new string('h', 129)));
    }
}
