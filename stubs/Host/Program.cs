// The start: a short console program that does the host's part, as BepInEx and the game would. Given a
// game folder, it lays out BepInEx's folders and runs the chainloader over BepInEx/plugins, loads the
// game's first scene and runs frames until it is told to quit. What a player does in the game comes as
// typed commands on standard input.
using System;
using System.IO;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.SceneManagement;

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
            Console.WriteLine("Commands: frames <n>, quit");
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
            Chainloader.Start(gameFolder);
            SceneManager.LoadScene(0);
            RunFrames(1);
        }

        public static void RunFrames(int count)
        {
            for (int i = 0; i < count && !PlayerLoop.QuitRequested; i++)
                PlayerLoop.RunFrame(FrameTime);
        }

        /// <summary>The game's exit: every object, the plug-ins among them, is destroyed.</summary>
        public static void Quit()
        {
            PlayerLoop.Quit();
            Chainloader.Stop();
        }
    }
}
