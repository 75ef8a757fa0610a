// Stand-in for the mod loader's logging: named sources writing to the console, BepInEx/LogOutput.log and a line list.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        // Every line written by any source, in order (the start program's `log` command reads it).
        public static readonly List<string> Lines = new List<string>();
        // The disk log; null writes no file. Set by the chainloader.
        public static string OutputPath;
        public static bool ToConsole = true;
        private static readonly object Gate = new object();

        public string SourceName { get; }
        public event EventHandler<LogEventArgs> LogEvent;

        public ManualLogSource(string sourceName) { SourceName = sourceName ?? ""; }

        /// <summary>
        /// This stub writes the line itself, but in BepInEx a source only raises LogEvent and the
        /// registered listeners write to the console and the disk log.
        /// </summary>
        public void Log(LogLevel level, object data)
        {
            string line = "[" + LevelName(level).PadRight(7) + ":" + SourceName + "] " + (data ?? "null");
            lock (Gate)
            {
                Lines.Add(line);
                if (ToConsole) Console.WriteLine(line);
                if (!string.IsNullOrEmpty(OutputPath))
                {
                    try { File.AppendAllText(OutputPath, line + Environment.NewLine, new UTF8Encoding(false)); }
                    catch (IOException) { }
                }
            }
            LogEvent?.Invoke(this, new LogEventArgs(data, level, this));
        }

        private static string LevelName(LogLevel level)
        {
            foreach (LogLevel one in new[] { LogLevel.Fatal, LogLevel.Error, LogLevel.Warning, LogLevel.Message, LogLevel.Info, LogLevel.Debug })
                if ((level & one) != 0) return one.ToString();
            return level.ToString();
        }

        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
        /// <summary>
        /// Does nothing in this stub, whereas BepInEx's Dispose raises the source's Disposed event,
        /// which this stub does not have.
        /// </summary>
        public void Dispose() { }
    }

    public class LogEventArgs : EventArgs
    {
        public object Data { get; }
        public LogLevel Level { get; }
        public object Source { get; }
        public LogEventArgs(object data, LogLevel level, object source) { Data = data; Level = level; Source = source; }
    }

    // Unity's own log lines (Debug.Log and friends) passed into the loader's log.
    public class UnityLogSource : ManualLogSource
    {
        public static UnityLogSource Instance { get; private set; }

        public UnityLogSource() : base("Unity Log") { }

        public static void Start()
        {
            if (Instance != null) return;
            Instance = new UnityLogSource();
            Application.logMessageReceived += OnUnityLogMessageReceived;
        }

        public static void OnUnityLogMessageReceived(string message, string stackTrace, LogType type)
        {
            LogLevel level;
            switch (type)
            {
                case LogType.Error: case LogType.Assert: case LogType.Exception: level = LogLevel.Error; break;
                case LogType.Warning: level = LogLevel.Warning; break;
                default: level = LogLevel.Info; break;
            }
            if (type == LogType.Exception && !string.IsNullOrEmpty(stackTrace)) message += "\nStack trace:\n" + stackTrace;
            Instance?.Log(level, message);
        }
    }
}
