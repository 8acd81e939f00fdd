// Stand-in for BepInEx.Bootstrap.Chainloader: lays out the loader's folders, starts the log (console and
// BepInEx/LogOutput.log, which takes Unity's log too), loads each plug-in assembly in BepInEx/plugins and creates
// a GameObject for each [BepInPlugin] class, in GUID order, so that its Awake runs, recording it in PluginInfos.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");
        private static readonly ManualLogSource UnityLog = new ManualLogSource("Unity Log");
        private static DiskLogListener diskLog;

        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
        public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
        public static bool Started { get; private set; }

        /// <summary>
        /// Entry point for the host: sets the game folder (see Paths.SetGameRoot), creates the loader's folders,
        /// starts logging and loads every plug-in. Runs once.
        /// </summary>
        public static void Start(string gameRoot)
        {
            if (Started) throw new InvalidOperationException("The chainloader has already started.");
            Paths.SetGameRoot(gameRoot);
            Directory.CreateDirectory(Paths.BepInExRootPath);
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            if (!BepInEx.Logging.Logger.Listeners.Any(listener => listener is ConsoleLogListener))
                BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
            diskLog = new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            BepInEx.Logging.Logger.Listeners.Add(diskLog);
            // Unity's log, which the console shows already, reaches the log file too.
            Application.logMessageReceived += (condition, stackTrace, type) => diskLog?.LogEvent(null, new LogEventArgs(condition,
                type == LogType.Log ? LogLevel.Info : type == LogType.Warning ? LogLevel.Warning : LogLevel.Error, UnityLog));
            Started = true;
            Log.LogMessage("Chainloader started");

            var candidates = new List<(Type Type, BepInPlugin Metadata, string Location)>();
            foreach (string file in Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(path => path, StringComparer.Ordinal))
            {
                Assembly assembly;
                try { assembly = Assembly.LoadFrom(file); }
                catch (Exception failure)
                {
                    Log.LogError("Could not load \"" + file + "\": " + failure.Message);
                    continue;
                }
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException partial)
                {
                    Log.LogWarning("Some types of \"" + file + "\" could not be loaded: " + partial.LoaderExceptions.FirstOrDefault()?.Message);
                    types = partial.Types.Where(type => type != null).ToArray();
                }
                foreach (Type type in types)
                {
                    if (type.IsAbstract || !typeof(BaseUnityPlugin).IsAssignableFrom(type)) continue;
                    BepInPlugin metadata = BepInPlugin.FromType(type);
                    if (metadata == null) continue;
                    candidates.Add((type, metadata, file));
                }
            }
            Log.LogInfo(candidates.Count + " plugin" + (candidates.Count == 1 ? "" : "s") + " to load");

            // Plug-ins that name no dependency load in the order of their GUIDs, whatever their files are called.
            foreach ((Type type, BepInPlugin metadata, string location) in candidates.OrderBy(candidate => candidate.Metadata.GUID, StringComparer.InvariantCultureIgnoreCase))
            {
                if (string.IsNullOrEmpty(metadata.GUID) || metadata.Version == null)
                {
                    Log.LogWarning("Skipping type [" + type.FullName + "] because its metadata is invalid.");
                    continue;
                }
                if (PluginInfos.ContainsKey(metadata.GUID))
                {
                    Log.LogWarning("Skipping [" + metadata.Name + "] because a plugin with GUID " + metadata.GUID + " is already loaded.");
                    continue;
                }
                var info = new PluginInfo { Metadata = metadata, TypeName = type.FullName, Location = location };
                PluginInfos[metadata.GUID] = info;
                Log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
                try
                {
                    var host = new GameObject(metadata.GUID);
                    UnityEngine.Object.DontDestroyOnLoad(host);
                    var plugin = (BaseUnityPlugin)host.AddComponent(type);
                    Plugins.Add(plugin);
                }
                catch (Exception failure)
                {
                    PluginInfos.Remove(metadata.GUID);
                    Log.LogError("Error loading [" + metadata.Name + " " + metadata.Version + "]: " + (failure.InnerException ?? failure));
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        /// <summary>Closes the log file; the host calls it when it shuts down.</summary>
        public static void Stop()
        {
            if (diskLog == null) return;
            BepInEx.Logging.Logger.Listeners.Remove(diskLog);
            diskLog.Dispose();
            diskLog = null;
        }
    }
}
