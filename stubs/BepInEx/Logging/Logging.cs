// Stand-in for BepInEx.Logging: log sources that hand each message to the listeners, which write it to the console
// and to BepInEx/LogOutput.log as "[Level  :Source] message".
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Fatal = 1,
        Error = 2,
        Warning = 4,
        Message = 8,
        Info = 16,
        Debug = 32,
        All = Fatal | Error | Warning | Message | Info | Debug,
    }

    public interface ILogSource : IDisposable
    {
        string SourceName { get; }
        event EventHandler<LogEventArgs> LogEvent;
    }

    public interface ILogListener : IDisposable
    {
        void LogEvent(object sender, LogEventArgs eventArgs);
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(object data, LogLevel level, ILogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public object Data { get; }
        public LogLevel Level { get; }
        public ILogSource Source { get; }

        public override string ToString() => $"[{Level,-7}:{Source.SourceName}] {Data}";
    }

    public class ManualLogSource : ILogSource
    {
        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public void Log(LogLevel level, object data) => LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);

        public void Dispose() => Logger.Sources.Remove(this);
    }

    public static class Logger
    {
        private static readonly object Gate = new object();

        public static ICollection<ILogListener> Listeners { get; } = new List<ILogListener>();
        public static ICollection<ILogSource> Sources { get; } = new LogSourceCollection();

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            var source = new ManualLogSource(sourceName);
            Sources.Add(source);
            return source;
        }

        internal static void Dispatch(object sender, LogEventArgs eventArgs)
        {
            lock (Gate)
            {
                foreach (ILogListener listener in new List<ILogListener>(Listeners))
                    listener.LogEvent(sender, eventArgs);
            }
        }

        private sealed class LogSourceCollection : List<ILogSource>, ICollection<ILogSource>
        {
            void ICollection<ILogSource>.Add(ILogSource item)
            {
                item.LogEvent += Dispatch;
                Add(item);
            }

            bool ICollection<ILogSource>.Remove(ILogSource item)
            {
                item.LogEvent -= Dispatch;
                return Remove(item);
            }
        }
    }

    public class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs eventArgs)
        {
            // Every message is written here, and Fatal, Error and Warning go to Console.Error;
            // BepInEx's console listener instead drops levels outside its configured displayed
            // levels and writes the rest to its own console stream in a colour per level.
            TextWriter writer = eventArgs.Level <= LogLevel.Warning && eventArgs.Level != LogLevel.None ? Console.Error : Console.Out;
            writer.WriteLine(eventArgs.ToString());
        }

        public void Dispose() { }
    }

    /// <summary>Writes each message as one line to a log file that others may read while it is open.</summary>
    public class DiskLogListener : ILogListener
    {
        public DiskLogListener(string localPath, bool appendLog = false)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(localPath)));
            var stream = new FileStream(localPath, appendLog ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
            LogWriter = new StreamWriter(stream, new UTF8Encoding(false)) { AutoFlush = true };
        }

        public TextWriter LogWriter { get; private set; }

        /// <summary>
        /// Every level is written in this stub, whereas BepInEx's DiskLogListener skips messages
        /// whose level is outside the displayed levels it is given.
        /// </summary>
        public void LogEvent(object sender, LogEventArgs eventArgs) => LogWriter?.WriteLine(eventArgs.ToString());

        public void Dispose()
        {
            LogWriter?.Dispose();
            LogWriter = null;
        }
    }
}
