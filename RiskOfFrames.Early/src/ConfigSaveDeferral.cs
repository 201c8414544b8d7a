using System;
using System.Collections.Generic;
using System.Diagnostics;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace RiskOfFrames.Early {
    /// <summary>
    /// Collapses the <c>ConfigFile.Save()</c> calls that plugins make during
    /// startup into a single write per file.
    ///
    /// Installed as a Harmony prefix on <c>Save()</c> that returns
    /// <c>false</c> while deferring: each call only marks its file dirty.
    /// <see cref="Flush"/> ends the deferral and writes every dirty file once;
    /// it also runs when the process exits.
    /// </summary>
    public static class ConfigSaveDeferral
    {
        static readonly object gate = new object();
        static readonly HashSet<ConfigFile> dirty = new HashSet<ConfigFile>();
        static bool deferring;
        static int deferredSaves;

        internal static void Init(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ConfigFile), nameof(ConfigFile.Save)),
                prefix: new HarmonyMethod(typeof(ConfigSaveDeferral), nameof(SavePrefix)));
            // Turned on only after the patch succeeds; if Patch throws, saving stays normal.
            deferring = true;
            // Saves made in the last stretch of startup are still written if the process exits
            // before Flush is called.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => ConfigSaveDeferral.Flush();
        }

        private static bool SavePrefix(ConfigFile __instance)
        {
            // Unlocked check for the common case after Flush; it is checked again under the lock
            // because Flush may run at the same time.
            if (!deferring) return true;
            lock (gate) {
                if (!deferring) return true;
                dirty.Add(__instance);
                deferredSaves++;
                return false;
            }
        }

        /// <summary>Writes every file that was marked dirty while saving was
        /// deferred, and then puts normal behaviour back. Cheap to call twice.</summary>
        public static void Flush()
        {
            ConfigFile[] files;
            int collapsed;
            lock (gate) {
                if (!deferring) return;
                // Cleared before the saves below so that f.Save() passes through the prefix and
                // writes to disk.
                deferring = false;
                files = new ConfigFile[dirty.Count];
                dirty.CopyTo(files);
                dirty.Clear();
                collapsed = deferredSaves;
            }
            // Files are written outside the lock so that other threads' Save calls are not blocked
            // on disk I/O.
            var sw = Stopwatch.StartNew();
            foreach (ConfigFile f in files) {
                try {
                    f.Save();
                } catch (Exception ex) {
                    // Log may be null if the logger failed to start, and this also runs during
                    // process exit.
                    EarlyPatcher.Log?.LogWarning("could not save " + f.ConfigFilePath + ": " + ex.Message);
                }
            }
            EarlyPatcher.Log?.LogInfo("Config saves: " + collapsed + " startup saves collapsed into "
                + files.Length + " file writes (" + sw.Elapsed.TotalSeconds.ToString("0.00") + "s)");
        }
    }
}
