using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;

namespace RiskOfFrames.Early {
    /// <summary>
    /// Preloader patcher that shortens RoR2's startup.
    ///
    /// - Startup tweaks begin with the first plugin assembly that loads once
    /// the engine is present.
    ///
    /// - CharacterFixer's startup loads are made to run in parallel through
    /// Harmony patches once its assembly loads.
    ///
    /// - Game asset bundles: BundlePrefetch starts loading the bundles recorded
    /// during the previous launch in the background and hands them to
    /// Addressables when the game asks for them. It stops recording once the
    /// game finishes loading. Only bundles inside the game's StreamingAssets
    /// folder are touched.
    ///
    /// - Config saves made during startup can be deferred, and the graphics
    /// jobs setting in boot.config can be switched for the next launch.
    ///
    /// Settings are read from <c>renrovan.RiskOfFrames.cfg</c>.
    /// </summary>
    public static class EarlyPatcher {
        /// <summary>No plugin assembly is patched on disk; every startup load
        /// is deferred from inside the running process instead.</summary>
        public static IEnumerable<string> TargetDLLs { get; } =
            new string[0];

        /// <summary>
        /// Intentionally empty: with no target DLLs the preloader never passes an assembly here.
        /// </summary>
        public static void Patch(AssemblyDefinition assembly) { }

        internal static ManualLogSource Log;
        /// <summary>
        /// Defaults below apply when the config file or its line is missing; the config can only
        /// override them.
        /// </summary>
        private static bool parallelLoads = true;
        /// <summary>Off by default.</summary>
        private static bool prefetchBundles = false;
        private static bool deferConfigSaves = true;

        /// <summary>
        /// Order matters: the config is read first because every later step depends on its flags,
        /// and the load hook is attached last so no assembly event arrives before pluginsPath is
        /// set.
        /// </summary>
        public static void Initialize() {
            try {
                Log = Logger.CreateLogSource("RiskOfFrames.Early");
                ReadConfig();
                GraphicsJobs.Apply(graphicsJobs);
                // Deferral is installed before any plugin loads so that the saves they make during
                // startup are caught.
                if (deferConfigSaves) ConfigSaveDeferral.Init(new HarmonyLib.Harmony("renrovan.RiskOfFrames.Early.Config"));
                if (prefetchBundles) BundlePrefetch.Init();
                if (ModBundlePrefetch.Enabled) ModBundlePrefetch.Init();
                pluginsPath = Path.GetFullPath(Paths.PluginPath);
                AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
            } catch (Exception ex) {
                // Logger failures land here too, so the console is used instead of Log, which may
                // still be null.
                Console.WriteLine("RiskOfFrames.Early failed to start: " + ex);
            }
        }

        private static void ReadConfig() {
            string path = Path.Combine(Paths.ConfigPath, "renrovan.RiskOfFrames.cfg");
            if (!File.Exists(path)) return;
            string text = File.ReadAllText(path);
            Match m;
            // Each option matches only at the start of a line, in lowercase true or false; a line
            // with other casing or text is ignored and the default stays.
            m = Regex.Match(text, @"(?m)^Parallel Mod Startup Loads\s*=\s*(true|false)");
            if (m.Success) parallelLoads = m.Groups[1].Value == "true";
            m = Regex.Match(text, @"(?m)^Prefetch Game Asset Bundles v2\s*=\s*(true|false)");
            if (m.Success) prefetchBundles = m.Groups[1].Value == "true";
            m = Regex.Match(text, @"(?m)^Defer Config Saving During Startup\s*=\s*(true|false)");
            if (m.Success) deferConfigSaves = m.Groups[1].Value == "true";
            m = Regex.Match(text, @"(?m)^Prefetch Mod Asset Bundles\s*=\s*(true|false)");
            if (m.Success) ModBundlePrefetch.Enabled = m.Groups[1].Value == "true";
            m = Regex.Match(text, @"(?m)^Prefetch Embedded Mod Bundles\s*=\s*(true|false)");
            if (m.Success) ModBundlePrefetch.Embedded = m.Groups[1].Value == "true";
            m = Regex.Match(text, @"(?m)^High Loading Priority During Startup\s*=\s*(true|false)");
            if (m.Success) StartupTweaks.HighLoadingPriority = m.Groups[1].Value == "true";
            m = Regex.Match(text, @"(?m)^Pause Garbage Collection During Startup\s*=\s*(true|false)");
            if (m.Success) StartupTweaks.PauseGc = m.Groups[1].Value == "true";
            m = Regex.Match(text, @"(?m)^Skip Log Stack Traces During Startup\s*=\s*(true|false)");
            if (m.Success) StartupTweaks.SkipStackTraces = m.Groups[1].Value == "true";
            m = Regex.Match(text, @"(?m)^Startup Memory Limit \(MB\)\s*=\s*(\d+)");
            // Values under 1024 MB are ignored. Megabytes become bytes by a shift of 20, for
            // example 4096 becomes 4096 * 1048576 = 4294967296.
            if (m.Success && long.TryParse(m.Groups[1].Value, out long mb) && mb >= 1024)
                StartupTweaks.MemoryLimitBytes = mb << 20;
            m = Regex.Match(text, @"(?m)^Graphics Jobs \(Next Launch\)\s*=\s*(true|false)");
            if (m.Success) graphicsJobs = m.Groups[1].Value == "true";
        }

        private static bool tweaksStarted;
        private static bool graphicsJobs;

        private static string pluginsPath;

        /// <summary>
        /// True for a plugin assembly loaded once UnityEngine.CoreModule is
        /// present in the domain.
        /// </summary>
        private static bool EngineReady(System.Reflection.Assembly asm) {
            // Dynamic assemblies have no file location, so they can never be plugins.
            if (asm.IsDynamic) return false;
            string location;
            try {
                location = asm.Location;
            } catch {
                return false;
            }
            if (string.IsNullOrEmpty(location)) return false;
            // Only assemblies under the plugins folder count, so preloader and engine assemblies
            // loading earlier do not start the tweaks.
            if (!Path.GetFullPath(location).StartsWith(pluginsPath, StringComparison.OrdinalIgnoreCase)) return false;
            // The whole domain is scanned on each candidate load because the engine may have
            // loaded before or after this plugin.
            foreach (System.Reflection.Assembly loaded in AppDomain.CurrentDomain.GetAssemblies()) {
                try {
                    if (loaded.GetName().Name == "UnityEngine.CoreModule") return true;
                } catch {
                }
            }
            return false;
        }

        private static void OnAssemblyLoad(object sender, AssemblyLoadEventArgs args) {
            System.Reflection.Assembly asm = args.LoadedAssembly;
            string name;
            try {
                name = asm.GetName().Name;
            } catch {
                return;
            }
            try {
                // After the first start every later load only calls Check, so Start runs at most
                // once.
                if (tweaksStarted) StartupTweaks.Check();
                else if (EngineReady(asm)) {
                    tweaksStarted = true;
                    StartupTweaks.Start();
                    if (ModBundlePrefetch.Enabled) ModBundlePrefetch.Start();
                }
            } catch (Exception ex) { Log.LogWarning("startup tweaks: " + ex.Message); }
            // Each feature has its own try so that a failure in one does not stop the others for
            // this assembly.
            if (prefetchBundles) {
                try { BundlePrefetch.OnAssemblyLoaded(asm); }
                catch (Exception ex) { Log.LogWarning("bundle prefetch: " + ex.Message); }
            }
            try {
                // Matched by simple assembly name; Apply guards itself against running twice.
                if (name == "CharacterFixer" && parallelLoads) CharacterFixerLoads.Apply(asm);
            } catch (Exception ex) {
                Log.LogWarning("could not prepare " + name + ": " + ex.Message);
            }
        }
    }
}
