// The start: a short console program that does the host's part, as BepInEx and the game would. Given a
// game folder, it lays out BepInEx's folders and runs the chainloader over BepInEx/plugins, loads the
// game's first scene and runs frames until it is told to quit. What a player does in the game comes as
// typed commands on standard input.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Settings.UI;
using Zorro.UI;

namespace Host
{
    public static class Program
    {
        public const float FrameTime = 1f / 60f;

        /// <summary>The game folder that the build puts the plug-in into (stubs/Host/bin/Game).</summary>
        public static string DefaultGameFolder => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "Game"));

        public static int Main(string[] args)
        {
            Start(args.Length > 0 ? args[0] : DefaultGameFolder);
            Console.WriteLine("Commands: frames <n>, play, host, settings, tab <name>, set <row> = <value>, set <row>, back, layout, start, campfire, savequit, continue, quit");
            // The game runs its frames while the player thinks: between commands, one frame per frame time of real time.
            var lines = new System.Collections.Concurrent.BlockingCollection<string>();
            new System.Threading.Thread(() => { string read; while ((read = Console.ReadLine()) != null) lines.Add(read); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            while (!PlayerLoop.QuitRequested && !lines.IsCompleted)
            {
                if (!lines.TryTake(out string line, TimeSpan.FromSeconds(FrameTime)))
                {
                    RunFrames(1);
                    continue;
                }
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                string rest = line.Trim().Substring(words[0].Length).Trim();
                try
                {
                    switch (words[0])
                    {
                        case "frames": RunFrames(words.Length > 1 ? int.Parse(words[1]) : 1); break;
                        case "play": Find<MainMenuMainPage>().PlayClicked(); break;
                        case "host": Find<MainMenuMainPage>().HostClicked(); break;
                        case "settings": OpenSettings(); break;
                        case "tab": PressTab(rest); break;
                        case "set": SetRow(rest); break;
                        case "back": PressBack(); break;
                        case "layout": ChooseLayout(); break;
                        case "start": Find<BoardingPass>().StartGame(); break;
                        case "campfire": LightCampfire(); break;
                        case "savequit": Player.LeaveCurrentGame(); break;
                        case "continue": Find<MainMenuMainPage>().ContinueFromQuicksaveClicked(); break;
                        case "quit": Application.Quit(); break;
                        default: Console.WriteLine("Unknown command: " + words[0]); break;
                    }
                }
                catch (InvalidOperationException failure) when (failure.Source == "Host") { Console.WriteLine(failure.Message); }
                catch (Exception failure) { Console.WriteLine(failure); }
            }
            Quit();
            return 0;
        }

        /// <summary>The host's start: BepInEx's chainloader, then the game's first scene and its first frame.</summary>
        public static void Start(string gameFolder)
        {
            GameScenes.Register();
            // The game's own files (quicksaves) stay in the game folder.
            Application.persistentDataPath = System.IO.Path.Combine(gameFolder, "Data");
            Directory.CreateDirectory(Application.persistentDataPath);
            SceneManager.sceneLoaded += (scene, mode) => Console.WriteLine("Scene loaded: " + scene.name);
            Chainloader.Start(gameFolder);
            SceneManager.LoadScene(0);
            RunFrames(1);
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count && !PlayerLoop.QuitRequested; i++)
                PlayerLoop.RunFrame(FrameTime);
        }

        /// <summary>The object of the loaded scene that the command acts on (its page may be hidden behind another).</summary>
        private static T Find<T>() where T : UnityEngine.Object
        {
            T found = UnityEngine.Object.FindAnyObjectByType<T>(FindObjectsInactive.Include);
            return found ? found : throw new InvalidOperationException(typeof(T).Name + " is not in the loaded scene.");
        }

        /// <summary>
        /// Opens the settings page of the menu on screen (the main menu's, or the pause menu's in game) through its
        /// page handler, as the Settings button does, then presses the launcher that the plug-in put after the page's
        /// Back button.
        /// </summary>
        public static void OpenSettings()
        {
            UIPage settings = UnityEngine.Object.FindAnyObjectByType<MainMenuSettingsPage>(FindObjectsInactive.Include);
            if (!settings)
            {
                // In game the pause menu comes up first; its Settings button leads on to its settings page.
                PauseMenuMainPage pause = Find<PauseMenuMainPage>();
                pause.GetComponentInParent<UIPageHandler>(true).TransistionToPage(pause, new SetActivePageTransistion());
                RunFrames(1);
                settings = Find<PauseMenuSettingsMenuPage>();
            }
            settings.GetComponentInParent<UIPageHandler>(true).TransistionToPage(settings, new SetActivePageTransistion());
            RunFrames(1);
            Transform back = settings.transform.Find("SharedSettingsMenu/UI_MainMenuButton_LeaveGame (2)");
            if (back.GetSiblingIndex() + 1 < back.parent.childCount)
                Press(back.parent.GetChild(back.GetSiblingIndex() + 1).GetComponent<Button>());
            else
                Console.WriteLine("The settings page has no launcher next to its Back button.");
        }

        /// <summary>
        /// Sets the control of the settings row on screen whose label reads so, as the player does: picks the choice
        /// of a drop-down, types the text in a field and leaves it, or drags a slider to the number.
        /// </summary>
        public static void SetRow(string command)
        {
            // Without a value, the row's button is pressed (a button row such as "Add a stop").
            int equals = command.IndexOf('=');
            string label = (equals < 0 ? command : command.Substring(0, equals)).Trim(), value = equals < 0 ? null : command.Substring(equals + 1).Trim();
            foreach (SettingsUICell cell in UnityEngine.Object.FindObjectsByType<SettingsUICell>(FindObjectsSortMode.None))
            {
                if (!string.Equals(cell.m_text.text, label, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (value == null)
                    Press(cell.GetComponentInChildren<Button>() ?? throw new InvalidOperationException(label + " has no button; use: set <row> = <value>"));
                else if (cell.GetComponentInChildren<TMPro.TMP_Dropdown>() is TMPro.TMP_Dropdown dropdown)
                {
                    // A choice is named by its shown text, or by the start of it.
                    List<string> choices = dropdown.options.ConvertAll(option => Regex.Replace(option.text, "<[^<>]*>", string.Empty));
                    int index = choices.FindIndex(choice => string.Equals(choice, value, StringComparison.OrdinalIgnoreCase));
                    if (index < 0)
                        index = choices.FindIndex(choice => choice.StartsWith(value, StringComparison.OrdinalIgnoreCase));
                    if (index < 0)
                        throw new InvalidOperationException(label + " has the choices: " + string.Join(", ", choices));
                    dropdown.value = index;
                }
                else if (cell.GetComponentInChildren<TMPro.TMP_InputField>() is TMPro.TMP_InputField input)
                {
                    input.text = value;
                    input.onEndEdit.Invoke(input.text);
                }
                else if (cell.GetComponentInChildren<Slider>() is Slider slider)
                    slider.value = float.Parse(value, CultureInfo.InvariantCulture);
                else
                    throw new InvalidOperationException(label + " has no value to set.");
                RunFrames(1);
                return;
            }
            throw new InvalidOperationException("No row " + label + " on screen.");
        }

        /// <summary>Presses the tab of the settings page on screen whose label reads so.</summary>
        public static void PressTab(string label) => PressOnScreen(button => button.transform.parent?.name == "TABS"
            && string.Equals(button.GetComponentInChildren<TMPro.TMP_Text>()?.text, label, StringComparison.OrdinalIgnoreCase), "tab " + label);

        /// <summary>Presses the Back button of the settings page on screen.</summary>
        public static void PressBack() => PressOnScreen(button => button.name == "UI_MainMenuButton_LeaveGame (2)", "Back button");

        /// <summary>Presses the button on screen that the player picks out so, as a click does.</summary>
        private static void PressOnScreen(Func<Button, bool> picked, string what)
        {
            foreach (Button button in UnityEngine.Object.FindObjectsByType<Button>(FindObjectsSortMode.None))
                if (picked(button))
                {
                    Press(button);
                    RunFrames(1);
                    return;
                }
            Console.WriteLine("No " + what + " on screen.");
        }

        /// <summary>Presses the next-layout button that the plug-in added to the boarding pass and shows the layout chosen.</summary>
        private static void ChooseLayout()
        {
            Transform row = Find<BoardingPass>().ascentTitle.transform.parent;
            Press(row, " Layout Next");
            foreach (TMPro.TMP_Text label in row.GetComponentsInChildren<TMPro.TMP_Text>())
                if (label.name.EndsWith(" Layout Title", StringComparison.Ordinal))
                    Console.WriteLine("Layout: " + label.text);
        }

        /// <summary>
        /// The scout walks up to the campfire of the zone the run is in (the segment's own, or the one of the Peak the
        /// layout stands there) and lights it, as interacting with it does.
        /// </summary>
        public static void LightCampfire()
        {
            MapHandler map = Find<MapHandler>();
            GameObject group = GameObject.Find("JALLETIX_PeakCampfire_" + map.currentSegment.ToString("D3")) ?? map.segments[map.currentSegment].segmentCampfire;
            Campfire campfire = group ? group.GetComponentInChildren<Campfire>() : null;
            if (!campfire)
                throw new InvalidOperationException("This segment has no campfire.");
            Character scout = Character.localCharacter;
            scout.transform.position = campfire.transform.position + Vector3.back * 2f;
            campfire.Interact_CastFinished(scout);
        }

        /// <summary>Presses the first active button under the parent whose name ends so, as a click does.</summary>
        private static void Press(Transform parent, string nameEnd)
        {
            foreach (Button button in parent.GetComponentsInChildren<Button>())
                if (button.name.EndsWith(nameEnd, StringComparison.Ordinal))
                {
                    Press(button);
                    return;
                }
            Console.WriteLine("No button" + nameEnd + " on screen.");
        }

        private static void Press(Button button)
        {
            if (button && button.isActiveAndEnabled && button.interactable)
                button.onClick.Invoke();
            else
                Console.WriteLine("That button cannot be pressed now.");
        }

        /// <summary>The game's exit: every object, the plug-ins among them, is destroyed.</summary>
        public static void Quit()
        {
            PlayerLoop.Quit();
            Chainloader.Stop();
        }
    }
}
