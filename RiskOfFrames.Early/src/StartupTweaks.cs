/*
 * Holds three process-wide settings that are changed only for the length of startup and restored
 * afterwards. Start saves the current background loading priority and the stack trace types for
 * log and warning messages before changing them. It pauses garbage collection only if collection
 * is running at that point. Check, called while startup runs, resumes collection early and without
 * collecting once the managed heap passes the limit. End first lets the bundle prefetch close what
 * it never handed out, then resumes collection with one forced collection and restores the saved
 * values.
 */
using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Scripting;

namespace RiskOfFrames.Early
{
    // Settings held only for startup: high background loading priority, no stack traces on
    // log and warning messages, and paused garbage collection. End puts all three back.
    internal static class StartupTweaks
    {
        internal static bool PauseGc = true;
        internal static bool SkipStackTraces = true;

        // Garbage collection is resumed early once the heap passes this; capped at a third
        // of system memory when that is known.
        internal static long MemoryLimitBytes = 5L << 30;

        internal static bool HighLoadingPriority = true;

        /// <summary>
        /// A value of -1 means nothing was saved, and End restores the loading priority only when
        /// it holds a real value.
        /// </summary>
        static int savedLogTrace = -1;
        static int savedWarningTrace = -1;
        static int savedLoadingPriority = -1;
        static bool gcPaused = false;
        static bool tracesOff = false;
        static int collectionsAtStart;

        /// <summary>
        /// Started by Start and never stopped, so the resume log reports seconds counted from the
        /// start of startup.
        /// </summary>
        static readonly Stopwatch clock = new Stopwatch();

        public static void Start()
        {
            clock.Start();

            if (HighLoadingPriority)
            {
                try
                {
                    savedLoadingPriority = (int)Application.backgroundLoadingPriority;
                    Application.backgroundLoadingPriority = ThreadPriority.High;
                }
                catch (Exception e) { EarlyPatcher.Log.LogWarning("loading priority: " + e.Message); }
            }

            if (SkipStackTraces)
            {
                try
                {
                    savedLogTrace = (int)Application.GetStackTraceLogType(LogType.Log);
                    savedWarningTrace = (int)Application.GetStackTraceLogType(LogType.Warning);
                    Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
                    Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
                    tracesOff = true;
                }
                catch (Exception e) { EarlyPatcher.Log.LogWarning("log stack traces: " + e.Message); }
            }

            if (PauseGc)
            {
                try
                {
                    // systemMemorySize is in megabytes, and shifting it by 20 gives bytes. With
                    // 8192 MB the limit is min(5 GiB, max(1 GiB, 8 GiB / 3)), about 2.67 GiB. With
                    // 2048 MB the 1 GiB floor applies, and with 16384 MB the 5 GiB default stays.
                    long ram = UnityEngine.SystemInfo.systemMemorySize > 0 ? (long)UnityEngine.SystemInfo.systemMemorySize << 20 : 0L;
                    if (ram > 0) MemoryLimitBytes = Math.Min(MemoryLimitBytes, Math.Max(1L << 30, ram / 3));
                    // If collection is already off, gcPaused stays false, so End leaves the mode
                    // as it found it.
                    if (GarbageCollector.GCMode == GarbageCollector.Mode.Enabled)
                    {
                        collectionsAtStart = GC.CollectionCount(0);
                        GarbageCollector.GCMode = GarbageCollector.Mode.Disabled;
                        gcPaused = true;
                        EarlyPatcher.Log.LogInfo("Garbage collection paused for startup (heap " + (GC.GetTotalMemory(false) >> 20) + " MB, limit " + (MemoryLimitBytes >> 20) + " MB)");
                    }
                }
                catch (Exception e) { EarlyPatcher.Log.LogWarning("could not pause garbage collection: " + e.Message); }
            }
        }

        public static void Check()
        {
            // Passes false so that no collection is forced in the middle of loading.
            if (gcPaused && GC.GetTotalMemory(false) > MemoryLimitBytes) ResumeGc("memory limit reached", false);
        }

        static void ResumeGc(string why, bool collectNow)
        {
            if (!gcPaused) return;
            // Cleared first so that a second call, from Check or End, returns at once.
            gcPaused = false;
            // Read before collection is re-enabled, so the log shows the heap as it grew while
            // paused.
            long before = GC.GetTotalMemory(false);
            var sw = Stopwatch.StartNew();
            try
            {
                GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;
                if (collectNow) GC.Collect();
            }
            catch (Exception e) { EarlyPatcher.Log.LogWarning("could not resume garbage collection: " + e.Message); }
            EarlyPatcher.Log.LogInfo("Garbage collection resumed after " + clock.Elapsed.TotalSeconds.ToString("0.0") + "s (" + why + "); heap " + (before >> 20) + " MB"
                + (collectNow ? " -> " + (GC.GetTotalMemory(false) >> 20) + " MB after one collection (" + sw.Elapsed.TotalSeconds.ToString("0.00") + "s)" : ""));
        }

        // Called once startup has finished; puts all three settings back.
        public static void End()
        {
            if (ModBundlePrefetch.Enabled)
            {
                // Runs before the forced collection below, so the prefetched bundles that were
                // never claimed are already unloaded when it runs.
                try { ModBundlePrefetch.Finish(); }
                catch (Exception e) { EarlyPatcher.Log.LogWarning("mod bundle prefetch: " + e.Message); }
            }
            // If the heap is already past the limit, Check resumes without collecting, and the
            // ResumeGc call below then returns at once.
            Check();
            ResumeGc("startup finished", true);

            if (savedLoadingPriority >= 0)
            {
                try { Application.backgroundLoadingPriority = (ThreadPriority)savedLoadingPriority; } catch { }
                savedLoadingPriority = -1;
            }
            if (tracesOff)
            {
                // Cleared before restoring so that a second End does not restore again.
                tracesOff = false;
                try
                {
                    Application.SetStackTraceLogType(LogType.Log, (StackTraceLogType)savedLogTrace);
                    Application.SetStackTraceLogType(LogType.Warning, (StackTraceLogType)savedWarningTrace);
                }
                catch { }
            }
        }
    }
}
