// Stand-in for BepInEx.Paths: the folders of the game and of the loader, all derived from the game folder.
using System;
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        private static string gameRootPath;

        /// <summary>Sets the game folder; every other path follows from it. The host calls this before loading plug-ins.</summary>
        public static void SetGameRoot(string gameRoot)
        {
            if (string.IsNullOrEmpty(gameRoot)) throw new ArgumentException("The game folder is required.", nameof(gameRoot));
            gameRootPath = Path.GetFullPath(gameRoot);
        }

        /// <summary>The game folder; the working folder until the host sets one.</summary>
        public static string GameRootPath => gameRootPath ??= Path.GetFullPath(Environment.CurrentDirectory);
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string BepInExConfigPath => Path.Combine(ConfigPath, "BepInEx.cfg");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
    }
}
