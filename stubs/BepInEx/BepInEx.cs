// Stand-in for BepInEx 5 (the host is not on this machine): only what the plugin uses.
// Folders: BEPINEX_ROOT (default: the current directory) is the game folder; BepInEx/config and BepInEx/plugins live under it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; protected set; }
        public string Name { get; protected set; }
        public Version Version { get; protected set; }

        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string Location { get; internal set; }

        public override string ToString() => $"{Metadata?.Name} {Metadata?.Version}";
    }

    public static class Paths
    {
        public static string GameRootPath
        {
            get
            {
                string root = Environment.GetEnvironmentVariable("BEPINEX_ROOT");
                return Path.GetFullPath(string.IsNullOrEmpty(root) ? Directory.GetCurrentDirectory() : root);
            }
        }

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }

        /// <summary>
        /// A plugin type without the BepInPlugin attribute gets metadata built from its type in
        /// this stub (GUID is the full type name, version 0.0.0); BepInEx itself throws when a
        /// BaseUnityPlugin subclass lacks that attribute.
        /// </summary>
        protected BaseUnityPlugin()
        {
            Type type = GetType();
            BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>()
                ?? new BepInPlugin(type.FullName, type.Name, "0.0.0");
            Info = new PluginInfo { Metadata = meta, Instance = this, Location = type.Assembly.Location };
            Chainloader.PluginInfos[meta.GUID] = Info;
            Logger = BepInEx.Logging.Logger.CreateLogSource(meta.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, meta.GUID + ".cfg"), false, meta);
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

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
        All = Fatal | Error | Warning | Message | Info | Debug
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public ManualLogSource Source { get; }

        public LogEventArgs(object data, LogLevel level, ManualLogSource source)
        {
            Data = data;
            Level = level;
            Source = source;
        }

        public override string ToString() => $"[{Level}:{Source.SourceName}] {Data}";
    }

    public static class Logger
    {
        private static readonly List<string> lines = new List<string>();

        public static bool WriteToConsole { get; set; } = true;

        public static event EventHandler<LogEventArgs> LogEvent;

        public static List<string> Lines
        {
            get { lock (lines) return new List<string>(lines); }
        }

        public static void ClearLines()
        {
            lock (lines) lines.Clear();
        }

        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }

        /// <summary>
        /// Each line is also kept in an in-memory list and printed to standard output; once 20000
        /// lines are held, the oldest 1000 are dropped. BepInEx itself hands log events to its
        /// registered listeners and does not buffer them.
        /// </summary>
        internal static void Write(LogEventArgs e)
        {
            string line = e.ToString();
            lock (lines)
            {
                if (lines.Count >= 20000) lines.RemoveRange(0, 1000);
                lines.Add(line);
            }
            if (WriteToConsole) Console.Out.WriteLine(line);
            LogEvent?.Invoke(e.Source, e);
        }
    }

    public class ManualLogSource
    {
        public string SourceName { get; }

        public ManualLogSource(string sourceName) { SourceName = sourceName; }

        public void Log(LogLevel level, object data)
        {
            Logger.Write(new LogEventArgs(data, level, this));
        }

        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }
}
