// Stand-in for Unity's engine settings (GarbageCollector, SystemInfo, Application's loading priority and log stack
// trace types), which can't be had here: plain engine state that the engine's own work would read.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ThreadPriority { BelowNormal = 1, High = 4 }

    public enum LogType { Error = 0, Assert = 1, Warning = 2, Log = 3, Exception = 4 }

    public enum StackTraceLogType { None = 0, ScriptOnly = 1 }

    public enum RenderingThreadingMode { MultiThreaded = 2 }

    public static partial class Application
    {
        private static readonly Dictionary<LogType, StackTraceLogType> stackTraceLogTypes = new Dictionary<LogType, StackTraceLogType>
        {
            [LogType.Error] = StackTraceLogType.ScriptOnly, [LogType.Assert] = StackTraceLogType.ScriptOnly,
            [LogType.Warning] = StackTraceLogType.ScriptOnly, [LogType.Log] = StackTraceLogType.ScriptOnly,
            [LogType.Exception] = StackTraceLogType.ScriptOnly,
        };

        // Unity's default for a player.
        public static ThreadPriority backgroundLoadingPriority { get; set; } = ThreadPriority.BelowNormal;
        public static StackTraceLogType GetStackTraceLogType(LogType logType) => stackTraceLogTypes[logType];
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => stackTraceLogTypes[logType] = stackTraceType;
    }

    public static partial class SystemInfo
    {
        // In MB, from what the runtime reports as the memory it may use (0 when it reports nothing).
        public static int systemMemorySize
        {
            get
            {
                object info = typeof(GC).GetMethod("GetGCMemoryInfo", Type.EmptyTypes)?.Invoke(null, null);
                object total = info?.GetType().GetProperty("TotalAvailableMemoryBytes")?.GetValue(info);
                return total is long bytes ? (int)(bytes >> 20) : 0;
            }
        }

        // The stand-in player renders on one render thread of its own; it has no graphics jobs.
        public static RenderingThreadingMode renderingThreadingMode => RenderingThreadingMode.MultiThreaded;
    }
}

namespace UnityEngine.Scripting
{
    public static partial class GarbageCollector
    {
        public enum Mode { Disabled = 0, Enabled = 1 }

        public static Mode GCMode { get; set; } = Mode.Enabled;
    }
}
