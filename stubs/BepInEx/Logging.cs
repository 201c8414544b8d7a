// Stand-in for BepInEx's logging (BepInEx.Logging), which can't be had here: log sources write
// "[Level  :Source] message" lines to the console and to BepInEx/LogOutput.log, and Unity's log comes in as "Unity Log".
using System;
using System.IO;

namespace BepInEx.Logging
{
    /// <summary>
    /// Lacks BepInEx's None, Fatal and All members, so no Fatal level or LogFatal exists here; the
    /// values shown match BepInEx's.
    /// </summary>
    [Flags]
    public enum LogLevel { Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32 }

    public partial class ManualLogSource
    {
        public ManualLogSource(string sourceName) => SourceName = sourceName;
        public string SourceName { get; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static partial class Logger
    {
        private static readonly object gate = new object();
        private static readonly ManualLogSource unityLog = new ManualLogSource("Unity Log");

        static Logger() => UnityEngine.Debug.logged += (level, message) =>
            unityLog.Log(level == "Error" ? LogLevel.Error : level == "Warning" ? LogLevel.Warning : LogLevel.Info, message);

        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            string line = $"[{level,-7}:{source,10}] {data}";
            lock (gate)
            {
                Console.WriteLine(line);
                if (Paths.BepInExRootPath != null && Directory.Exists(Paths.BepInExRootPath))
                    File.AppendAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"), line + Environment.NewLine);
            }
        }
    }
}
