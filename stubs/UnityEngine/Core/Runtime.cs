// Stand-in for UnityEngine.Time, Application, Debug, Resources and UnityException.
// Time is advanced by PlayerLoop.RunFrame; realtimeSinceStartup reads a real clock.
// Resources.Load looks up Resources.Assets, which the game's stand-in fills with its built-in assets.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        private static readonly Stopwatch s_Clock = Stopwatch.StartNew();
        private static double s_Time;
        private static double s_UnscaledTime;
        private static double s_FixedTime;
        private static float s_DeltaTime;
        private static float s_UnscaledDeltaTime;
        private static bool s_InFixedStep;

        public static float time => (float)(s_InFixedStep ? s_FixedTime : s_Time);

        public static double timeAsDouble => s_InFixedStep ? s_FixedTime : s_Time;

        public static float deltaTime => s_InFixedStep ? fixedDeltaTime : s_DeltaTime;

        public static float unscaledTime => (float)s_UnscaledTime;

        public static double unscaledTimeAsDouble => s_UnscaledTime;

        public static float unscaledDeltaTime => s_UnscaledDeltaTime;

        public static float fixedTime => (float)s_FixedTime;

        public static float fixedDeltaTime { get; set; } = 0.02f;

        public static float fixedUnscaledDeltaTime => fixedDeltaTime;

        public static float maximumDeltaTime { get; set; } = 1f / 3f;

        public static float timeScale { get; set; } = 1f;

        public static int frameCount { get; private set; }

        public static bool inFixedTimeStep => s_InFixedStep;

        public static float realtimeSinceStartup => (float)s_Clock.Elapsed.TotalSeconds;

        public static double realtimeSinceStartupAsDouble => s_Clock.Elapsed.TotalSeconds;

        internal static void Advance(float unscaledDelta)
        {
            s_UnscaledDeltaTime = unscaledDelta;
            s_DeltaTime = Math.Min(unscaledDelta, maximumDeltaTime) * timeScale;
            s_UnscaledTime += unscaledDelta;
            s_Time += s_DeltaTime;
            frameCount++;
        }

        internal static void BeginFixedStep()
        {
            s_FixedTime += fixedDeltaTime;
            s_InFixedStep = true;
        }

        internal static void EndFixedStep() => s_InFixedStep = false;
    }

    public enum RuntimePlatform
    {
        OSXPlayer = 1,
        WindowsPlayer = 2,
        LinuxPlayer = 13
    }

    public enum LogType
    {
        Error = 0,
        Assert = 1,
        Warning = 2,
        Log = 3,
        Exception = 4
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        public static event Action quitting;

        /// <summary>
        /// This is fixed at true in this stub, whereas Unity reports false in the Editor outside
        /// Play mode.
        /// </summary>
        public static bool isPlaying => true;

        public static bool isBatchMode => Array.Exists(Environment.GetCommandLineArgs(),
            a => string.Equals(a, "-batchmode", StringComparison.OrdinalIgnoreCase));

        /// <summary>The engine version this stand-in reports; the host may set another.</summary>
        public static string unityVersion { get; set; } = typeof(Application).Assembly.GetName().Version.ToString();

        /// <summary>Identifies the game build: the module id of the entry assembly unless the host sets it.</summary>
        public static string buildGUID { get; set; } =
            (Assembly.GetEntryAssembly()?.ManifestModule.ModuleVersionId ?? Guid.Empty).ToString("N");

        public static string version { get; set; } = "";

        public static string dataPath { get; set; } = AppContext.BaseDirectory;

        public static string persistentDataPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;

        /// <summary>URLs opened by the code, in order; a console host has no browser to hand them to.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();

        public static void OpenURL(string url)
        {
            OpenedUrls.Add(url);
            Debug.Log("OpenURL: " + url);
        }

        public static void Quit() => Quit(0);

        public static void Quit(int exitCode)
        {
            // The exitCode argument is ignored here: the stub only sets PlayerLoop.QuitRequested,
            // while Unity's Application.Quit(int) ends the player process with that exit code.
            PlayerLoop.QuitRequested = true;
        }

        internal static void RaiseQuitting() => quitting?.Invoke();

        internal static void RaiseLog(string condition, string stackTrace, LogType type) =>
            logMessageReceived?.Invoke(condition, stackTrace, type);
    }

    public static class Debug
    {
        /// <summary>
        /// The context object is ignored in this stub, whereas Unity uses it to link the message to
        /// that object in the Editor console.
        /// </summary>
        private static void Write(LogType type, object message, Object context)
        {
            string Text = message?.ToString() ?? "Null";
            (type == LogType.Log ? Console.Out : Console.Error).WriteLine(Text);
            Application.RaiseLog(Text, type == LogType.Exception && message is Exception Failure ? Failure.StackTrace ?? "" : "", type);
        }

        public static void Log(object message) => Write(LogType.Log, message, null);

        public static void Log(object message, Object context) => Write(LogType.Log, message, context);

        public static void LogWarning(object message) => Write(LogType.Warning, message, null);

        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message, context);

        public static void LogError(object message) => Write(LogType.Error, message, null);

        public static void LogError(object message, Object context) => Write(LogType.Error, message, context);

        public static void LogException(Exception exception) => Write(LogType.Exception, exception, null);

        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception, context);

    }

    public class UnityException : Exception
    {
        public UnityException()
        {
        }

        public UnityException(string message) : base(message)
        {
        }

        public UnityException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }

    public static class Resources
    {
        /// <summary>The built-in assets Load can find, by path; the game's stand-in fills this.</summary>
        public static readonly Dictionary<string, Object> Assets = new Dictionary<string, Object>(StringComparer.OrdinalIgnoreCase);

        public static Object Load(string path) => Load(path, typeof(Object));

        public static Object Load(string path, Type systemTypeInstance) =>
            Assets.TryGetValue(path ?? "", out Object Found) && Found && systemTypeInstance.IsInstanceOfType(Found) ? Found : null;

        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));

        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var Found = new List<T>();
            foreach (Object Item in PlayerLoop.LiveObjects())
            {
                if (Item is T Typed)
                    Found.Add(Typed);
            }
            return Found.ToArray();
        }
    }
}
