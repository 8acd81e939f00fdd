/*
 * Drives the main menu, settings pages, pause menu and boarding pass through their real scene
 * objects to check what the plug-in adds. That covers the version mark and the note, the JALLETIX
 * settings page and its tabs, the rows that write the config, and the layout and order controls on
 * the boarding pass. LoadScene, GoToAirport, Play and LeaveAirport are shared helpers, and
 * ContentToolTests uses two of them as well. Tests that change settings or the layout choice set
 * them back, because the other tests' runs read the same config and choice.
 */
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace JALLETIX.Tests;

[Collection("Host")]
public sealed class MenuTests
{
    public MenuTests(HostFixture host) { }

    private static void LoadScene(string name)
    {
        // A scene loaded with LoadScene is in place only from the next frame on, so frames are run
        // before any lookup.
        SceneManager.LoadScene(name);
        Host.Program.RunFrames(3);
    }

    /// <summary>
    /// Passing true includes inactive texts, so a search covers every label under root, hidden ones
    /// too.
    /// </summary>
    private static string Texts(Transform root)
        => string.Join("\n", root.GetComponentsInChildren<TextMeshProUGUI>(true).Select(text => text.text));

    /// <summary>The host's "settings" command: the menu's Settings page, then the launcher the plug-in put there.</summary>

    [Fact]
    public void MainMenuShowsDeveloperBarVersionMarkAndNote()
    {
        LoadScene("Title");
        MainMenu menu = Object.FindAnyObjectByType<MainMenu>();
        // The plug-in's bar is found through the game's own landfall button, as that button's
        // parent.
        Transform bar = menu.landfallButton.transform.parent;
        Assert.True(bar.Find("Lorvalor Foundation").gameObject.activeInHierarchy);

        Transform mark = bar.parent.Find("JALLETIX Version Mark");
        Assert.True(mark.gameObject.activeInHierarchy);
        // The version text must match exactly, not just contain the version.
        Assert.Equal("JALLETIX v6.1.0", mark.Find("Version").GetComponent<TextMeshProUGUI>().text);

        // Web requests never leave this machine, so the note tells that the server could not be reached.
        Transform note = GameObject.Find("Lorvalor Foundation Note").transform;
        Assert.Equal("Developer note server could not be reached. Check the network connection.",
            note.Find("Text (TMP)/MESSAGE").GetComponent<TextMeshProUGUI>().text);
    }

    [Fact]
    public void SettingsPageOpensWithItsTabsAndTheFaqReadsTheLog()
    {
        LoadScene("Title");
        Host.Program.OpenSettings();
        // The plug-in's page is a sibling of the game's settings page, found even while the game's
        // page is inactive.
        Transform page = Object.FindAnyObjectByType<MainMenuSettingsPage>(FindObjectsInactive.Include).transform.parent.Find("JALLETIX SettingsPage");
        Assert.True(page.gameObject.activeInHierarchy);
        Transform tabs = page.Find("SharedSettingsMenu/Content/TABS");
        // The tab objects keep the game's names while their labels are the plug-in's: General
        // shows Map, Accessibility shows JALLETIX Configuration, and Graphics shows FAQ & Issues.
        Assert.Equal(new[] { "General", "Accessibility", "Graphics" }, Enumerable.Range(0, tabs.childCount).Select(i => tabs.GetChild(i).name));
        Assert.Equal(new[] { "Map", "JALLETIX Configuration", "FAQ & Issues" },
            Enumerable.Range(0, tabs.childCount).Select(i => tabs.GetChild(i).GetComponentInChildren<TextMeshProUGUI>(true).text));
        Assert.Contains("Use this route", Texts(page));

        tabs.Find("Accessibility").GetComponent<Button>().onClick.Invoke();
        Host.Program.RunFrames(2);
        Assert.Contains("RUN RULES", Texts(page));

        // The warning is logged under the plug-in's own source name, which is what the FAQ tab
        // collects; the using block disposes the source afterwards.
        using (var source = BepInEx.Logging.Logger.CreateLogSource(JALLETIX.Library.PrireVel.PluginName))
            source.LogWarning("A warning for the FAQ tab");
        tabs.Find("Graphics").GetComponent<Button>().onClick.Invoke();
        Host.Program.RunFrames(2);
        string faq = Texts(page);
        Assert.Contains("PROBLEMS JALLETIX REPORTED THIS SESSION", faq);
        Assert.Contains("Warning: A warning for the FAQ tab", faq);

        // The leave button hides the plug-in's page and shows the game's settings page again.
        page.Find("SharedSettingsMenu/UI_MainMenuButton_LeaveGame (2)").GetComponent<Button>().onClick.Invoke();
        Host.Program.RunFrames(1);
        Assert.False(page.gameObject.activeInHierarchy);
        Assert.True(Object.FindAnyObjectByType<MainMenuSettingsPage>().gameObject.activeInHierarchy);
    }

    [Fact]
    public void SettingsRowsChangeTheConfigThroughTheirControls()
    {
        LoadScene("Title");
        Host.Program.OpenSettings();
        // A choice, a text and a range on the Map tab, an on/off on the Configuration tab.
        Host.Program.SetRow("Stop 2 = Mesa");
        Host.Program.SetRow("Seed = 4242");
        Host.Program.SetRow("Light Map Minimum = 100");
        // A button row: the route gains the first biome it lacks, before Nadir.
        Host.Program.SetRow("Add a stop");
        Host.Program.PressTab("JALLETIX Configuration");
        Host.Program.SetRow("Peak at end = On");
        // The file is read before the rows are restored, and the asserts come after, so a failed
        // assert still leaves the config as the other tests expect.
        string saved = System.IO.File.ReadAllText(System.IO.Path.Combine(BepInEx.Paths.ConfigPath, JALLETIX.Library.PrireVel.PluginGuid + ".cfg"));
        // The settings go back as they were for the other tests' runs.
        Host.Program.SetRow("Peak at end = Off");
        Host.Program.PressTab("Map");
        Host.Program.SetRow("Stop 8 = Remove this stop");
        Host.Program.SetRow("Stop 2 = Tropics");
        // A seed row with no value empties the seed, which the pause page describes as a random
        // world seed.
        Host.Program.SetRow("Seed =");
        Host.Program.SetRow("Light Map Minimum = 25");
        Assert.Contains("LayoutOrder = Beach > Mesa > Roots > Alpine > Mesa > Volcano > Citadel > Tropics > Nadir", saved);
        Assert.Contains("Seed = 4242", saved);
        Assert.Contains("Light Map Minimum = 100", saved);
        Assert.Contains("Peak at end = true", saved);
    }

    [Fact]
    public void BackLeavesTheSettingsForTheMainPageWherePlayGoesOn()
    {
        LoadScene("Title");
        Host.Program.OpenSettings();
        // The plug-in's page goes back to the game's settings page, whose Back goes to the main page.
        Host.Program.PressBack();
        Host.Program.PressBack();
        try
        {
            Play();
            Assert.Equal("Airport", SceneManager.GetActiveScene().name);
        }
        finally { LeaveAirport(); }
    }

    /// <summary>The main menu's Play: an offline room and the airport.</summary>
    internal static void GoToAirport()
    {
        LoadScene("Title");
        Play();
    }

    private static void Play()
    {
        Object.FindAnyObjectByType<MainMenuMainPage>().PlayClicked();
        // Waits at most 120 frames for the Airport scene and never throws; callers assert on the
        // scene themselves.
        for (int frame = 0; frame < 120 && SceneManager.GetActiveScene().name != "Airport"; frame++)
            Host.Program.RunFrames(1);
        Host.Program.RunFrames(2);
    }

    internal static void LeaveAirport()
    {
        // Only a room that exists is left; the Title scene is then loaded in either case.
        if (Photon.Pun.PhotonNetwork.InRoom)
            Photon.Pun.PhotonNetwork.LeaveRoom();
        LoadScene("Title");
    }

    [Fact]
    public void PauseMenuOpensTheSettingsPage()
    {
        GoToAirport();
        try
        {
            Host.Program.OpenSettings();
            PauseMenuMainPage pause = Object.FindAnyObjectByType<PauseMenuMainPage>(FindObjectsInactive.Include);
            Transform options = pause.transform.Find("MainPage/Options");
            // The launcher must sit directly before the Resume button among the pause options.
            Assert.Equal("JALLETIX Pause Launcher", options.GetChild(options.Find("UI_MainMenuButton_Resume").GetSiblingIndex() - 1).name);
            Assert.NotNull(pause.transform.Find("JALLETIX Version Mark"));
            Transform page = Object.FindAnyObjectByType<PauseMenuSettingsMenuPage>(FindObjectsInactive.Include).transform.parent.Find("JALLETIX SettingsPage");
            Assert.True(page.gameObject.activeInHierarchy);
            Assert.Contains("Leave empty for a random world seed.", Texts(page));
        }
        finally { LeaveAirport(); }
    }

    [Fact]
    public void BoardingPassStepsThroughLayoutsAndTogglesTheOrder()
    {
        GoToAirport();
        // The plug-in's controls are found in the row that holds the boarding pass's ascent title.
        Transform row = Object.FindAnyObjectByType<BoardingPass>().ascentTitle.transform.parent;
        TMP_Text layout = row.Find("JALLETIX Layout Title").GetComponent<TMP_Text>();
        Button previous = row.Find("JALLETIX Layout Previous").GetComponent<Button>();
        try
        {
            TMP_Text order = row.Find("JALLETIX Order Title").GetComponent<TMP_Text>();
            Button toggle = row.Find("JALLETIX Order Toggle").GetComponent<Button>();
            Assert.Equal("Configured layout", layout.text);
            Assert.Equal("Layout order: on", order.text);

            toggle.onClick.Invoke();
            Assert.Equal("Layout order: off", order.text);
            toggle.onClick.Invoke();
            Assert.Equal("Layout order: on", order.text);

            // The next choice is the layout the test plug-in deployed; a named layout always orders.
            row.Find("JALLETIX Layout Next").GetComponent<Button>().onClick.Invoke();
            Assert.Equal("Meadow Run", layout.text);
            // With a named layout chosen, the order toggle is disabled.
            Assert.False(toggle.interactable);

            // The run starts with the layout chosen on the pass.
            Object.FindAnyObjectByType<BoardingPass>().StartGame();
            // Starting the game publishes the chosen layout's id and order in the room property
            // "af.jalletix.library/c".
            string published = (string)Photon.Pun.PhotonNetwork.CurrentRoom.CustomProperties["af.jalletix.library/c"];
            Assert.Contains("tests/meadow-run", published);
            Assert.Contains("Beach > tests/meadow", published);

            // Stepping back to the configured layout enables the toggle again.
            previous.onClick.Invoke();
            Assert.Equal("Configured layout", layout.text);
            Assert.True(toggle.interactable);
        }
        finally
        {
            // The choice outlives the airport: the next runs take the configured layout again.
            if (layout && layout.text != "Configured layout")
                previous.onClick.Invoke();
            // The player leaves the island load, as saving and quitting does.
            if (LoadingScreenHandler.loading)
                Player.LeaveCurrentGame();
            // Waits at most 600 frames for loading to finish before the scene is left.
            for (int frame = 0; frame < 600 && LoadingScreenHandler.loading; frame++)
                Host.Program.RunFrames(1);
            LeaveAirport();
        }
    }
}
