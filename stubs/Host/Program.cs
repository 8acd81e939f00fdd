// The start: a short console program that does the host's part, as BepInEx and the game would. Given a
// game folder, it lays out BepInEx's folders and runs the chainloader over BepInEx/plugins, loads the
// game's first scene and runs frames until it is told to quit. What a player does in the game comes as
// typed commands on standard input.
using System;
using System.IO;
using BepInEx.Bootstrap;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Zorro.Core;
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
            Console.WriteLine("Commands: frames <n>, play, settings, layout, start, campfire, savequit, continue, quit");
            string line;
            while (!PlayerLoop.QuitRequested && (line = Console.ReadLine()) != null)
            {
                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                    continue;
                try
                {
                    switch (words[0])
                    {
                        case "frames": RunFrames(words.Length > 1 ? int.Parse(words[1]) : 1); break;
                        case "play": Play(); break;
                        case "settings": OpenSettings(); break;
                        case "layout": Press(UnityEngine.Object.FindAnyObjectByType<BoardingPass>().ascentTitle.transform.parent, " Layout Next"); break;
                        case "start": UnityEngine.Object.FindAnyObjectByType<BoardingPass>().StartGame(); break;
                        case "campfire": LightCampfire(); break;
                        case "savequit": Player.LeaveCurrentGame(); break;
                        case "continue": UnityEngine.Object.FindAnyObjectByType<MainMenuMainPage>().ContinueFromQuicksaveClicked(); break;
                        case "quit": Application.Quit(); break;
                        default: Console.WriteLine("Unknown command: " + words[0]); break;
                    }
                }
                catch (Exception failure) { Console.WriteLine(failure); }
            }
            Quit();
            return 0;
        }

        /// <summary>The host's start: BepInEx's chainloader, then the game's first scene and its first frame.</summary>
        public static void Start(string gameFolder)
        {
            GameScenes.Register();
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

        /// <summary>The main menu's Play: host a game on this machine and go to the airport.</summary>
        private static void Play()
        {
            PhotonNetwork.OfflineMode = true;
            if (!PhotonNetwork.InRoom)
                PhotonNetwork.CreateRoom(null);
            LoadingScreenHandler.Instance.Load(LoadingScreenHandler.Instance.LoadSceneProcess("Airport", false, false, 0f));
        }

        /// <summary>
        /// Opens the settings page of the menu on screen (the main menu's, or the pause menu's in game) through its
        /// page handler, as the Settings button does, then presses the launcher that the plug-in put after the page's
        /// Back button.
        /// </summary>
        private static void OpenSettings()
        {
            UIPage page = UnityEngine.Object.FindAnyObjectByType<MainMenuMainPage>();
            UIPage settings = UnityEngine.Object.FindAnyObjectByType<MainMenuSettingsPage>(FindObjectsInactive.Include);
            if (!page)
            {
                page = UnityEngine.Object.FindAnyObjectByType<PauseMenuMainPage>(FindObjectsInactive.Include);
                settings = UnityEngine.Object.FindAnyObjectByType<PauseMenuSettingsMenuPage>(FindObjectsInactive.Include);
                UIPageHandler pause = page.GetComponentInParent<UIPageHandler>(true);
                pause.TransistionToPage(page, new SetActivePageTransistion());
                RunFrames(1);
            }
            page.GetComponentInParent<UIPageHandler>(true).TransistionToPage(settings, new SetActivePageTransistion());
            RunFrames(1);
            Transform back = settings.transform.Find("SharedSettingsMenu/UI_MainMenuButton_LeaveGame (2)");
            if (back.GetSiblingIndex() + 1 < back.parent.childCount)
                Press(back.parent.GetChild(back.GetSiblingIndex() + 1).GetComponent<Button>());
            else
                Console.WriteLine("The settings page has no launcher next to its Back button.");
        }

        /// <summary>The scout walks up to the campfire of the segment the run is in and lights it, as interacting with it does.</summary>
        private static void LightCampfire()
        {
            MapHandler map = Singleton<MapHandler>.Instance;
            Campfire campfire = map.segments[map.currentSegment].segmentCampfire.GetComponentInChildren<Campfire>();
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
