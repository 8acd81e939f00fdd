using System;
using System.Collections.Generic;
using JALLETIX.Library;
using TMPro;
using Xunit;
using static JALLETIX.Tests.RunTests;

namespace JALLETIX.Tests;

/// <summary>
/// The loading progress line and the ascent label's layout mode, turned on in the library's settings file before
/// the game starts (HostFixture).
/// </summary>
[Collection("Host")]
public sealed class ProgressTests : IDisposable
{
    public ProgressTests(HostFixture host) { }

    public void Dispose()
    {
        Player.LeaveCurrentGame();
        Host.Program.RunFrames(5);
    }

    [Fact]
    public void TheIslandsLoadingScreenShowsTheLibrarysProgressAboveTheGamesText()
    {
        GoToTheKiosk().StartGame();
        TMP_Text text = LoadingScreenHandler.Instance._lastActiveLoadingScreen.GetComponent<LoadingScreenAnimation>().loadingText;
        var shown = new List<string>();
        RunUntil(() => { if (text) shown.Add(text.text); return !text || text.text.Contains("Ready"); });

        // The first line, drawn as the run starts, has nothing measured yet; once every planned unit is done it reads Ready.
        Assert.Contains(shown, line => line.StartsWith("<size=75%><color=#") && line.Contains("  Estimating remaining time</color></size>\nLOADING"));
        Assert.StartsWith("<size=75%><color=#59FF73>Ready</color></size>\nLOADING", shown[^1]);
        RunUntil(() => PrireVel.CurrentSegmentId != null);
        Assert.Equal("Beach", PrireVel.CurrentSegmentId);
    }

    [Fact]
    public void TheAscentLabelNamesTheLayoutModeChosenAtTheKiosk()
    {
        MenuTests.GoToAirport();
        try
        {
            TMP_Text label = UnityEngine.Object.FindAnyObjectByType<AscentUI>().text;
            Assert.EndsWith("\n<size=75%>Modified</size>", label.text);

            // Ordering off at the kiosk is the island's own layout, its generated parts replaced by default.
            UnityEngine.UI.Button toggle = UnityEngine.Object.FindAnyObjectByType<BoardingPass>().ascentTitle.transform.parent
                .Find("JALLETIX Order Toggle").GetComponent<UnityEngine.UI.Button>();
            toggle.onClick.Invoke();
            Assert.EndsWith("\n<size=75%>Randomized</size>", label.text);
            toggle.onClick.Invoke();
            Assert.EndsWith("Modified</size>", label.text);
        }
        finally { MenuTests.LeaveAirport(); }
    }
}
