/*
 * BepInEx entry point. Awake creates the Harmony instance, passes the plugin folder to
 * NativeLib.TryLoad and registers every feature. Each feature is then bound, installed and logged
 * inside its own try block, so one failure disables only that feature. A second pass applies each
 * feature's on/off state through Refresh, quit handlers reach the optional early patcher assembly
 * by reflection, and a FrameDriver component is added to a hidden object that survives scene
 * loads. Feature holds the shared toggle logic: Enabled changes only in Refresh, which runs
 * OnEnabled or OnDisabled once per transition.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace RiskOfFrames
{
    /// <summary>
    /// The attribute uses the constants below, and the GUID also names the Harmony instance created
    /// in Awake.
    /// </summary>
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    // Installs the performance features; each one is a toggle in the config file and logs its state at startup.
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGUID = "renrovan.RiskOfFrames";
        public const string PluginName = "RiskOfFrames";
        public const string PluginVersion = "0.0.27";

        /// <summary>
        /// Assigned first thing in Awake. Feature code and the helpers below log through it.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Harmony Harmony;
        /// <summary>
        /// The order of this list is the order of binding, installing and refreshing, and of the
        /// startup log lines.
        /// </summary>
        internal static readonly List<Feature> Features = new List<Feature>();

        // config writes deferred during startup by the RiskOfFrames.Early patcher; written out when the game quits.
        // Resolved by name -- the early assembly isn't referenced at compile time and may be absent.
        internal static void FlushEarlyConfigSaves()
        {
            // Any failure is logged as a warning so that quitting carries on. This includes Flush
            // itself throwing, which Invoke wraps in another exception.
            try
            {
                // Assembly-qualified name. Type.GetType gives null when that assembly is not
                // loaded, and the null-conditional chain then does nothing.
                var t = Type.GetType("RiskOfFrames.Early.ConfigSaveDeferral, RiskOfFrames.Early");
                t?.GetMethod("Flush")?.Invoke(null, null);
            }
            catch (Exception e)
            {
                Log.LogWarning("config flush failed: " + e.Message);
            }
        }

        // checks or ends the startup tweaks of the RiskOfFrames.Early patcher (pause garbage collection, raise loading
        // priority, skip log stack traces); ended at game quit. Resolved by name like the config flush above, since the
        // early assembly is neither referenced at compile time nor guaranteed to be present.
        private static Action earlyTweaksCheck, earlyTweaksEnd;
        internal static void EarlyStartupTweaks(bool end)
        {
            try
            {
                // Both delegates are resolved together on the first call and then reused.
                if (earlyTweaksCheck == null)
                {
                    var t = Type.GetType("RiskOfFrames.Early.StartupTweaks, RiskOfFrames.Early");
                    // A missing type gives no-op delegates. A missing method makes CreateDelegate
                    // throw, and the catch below then installs no-ops.
                    earlyTweaksCheck = t != null
                        ? (Action)Delegate.CreateDelegate(typeof(Action), t.GetMethod("Check",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
                        : (() => { });
                    earlyTweaksEnd = t != null
                        ? (Action)Delegate.CreateDelegate(typeof(Action), t.GetMethod("End",
                            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static))
                        : (() => { });
                }
                (end ? earlyTweaksEnd : earlyTweaksCheck)();
            }
            catch (Exception e)
            {
                // After a failure both become no-ops, so later calls neither retry the lookup nor
                // throw again.
                earlyTweaksCheck = earlyTweaksEnd = () => { };
                Log.LogWarning("startup tweaks: " + e.Message);
            }
        }

        private void Awake()
        {
            Log = Logger;
            Harmony = new Harmony(PluginGUID);
            // Info.Location is this plugin's DLL, so its folder is what NativeLib receives.
            NativeLib.TryLoad(System.IO.Path.GetDirectoryName(Info.Location));
            Log.LogInfo($"Rendering threading mode: {SystemInfo.renderingThreadingMode}");

            Features.Add(new DamageNumberBatching());
            Features.Add(new CorpseOptimizer());
            Features.Add(new ProjectileTickDedupe());
            Features.Add(new EmotesApiFixes());
            Features.Add(new MergeDuplicateEffects());
            Features.Add(new IdleSoundEmitters());
            Features.Add(new MergeDuplicateSounds());
            Features.Add(new FasterTargetSearch());
            Features.Add(new LeanProjectilePhysics());
            Features.Add(new OffscreenCulling());
            Features.Add(new LeanerInventoryUpdates());
            Features.Add(new PerformanceLog());
            Features.Add(new PhysicsStepCap());
            Features.Add(new OverloadMode());
            Features.Add(new UncappedLoading());
            Features.Add(new FastContentLoading());
            Features.Add(new FastSystemInitializers());
            Features.Add(new FasterLoadingUploads());
            Features.Add(new LeanLoadingScreen());
            Features.Add(new SkipSplashAndIntro());
            Features.Add(new StartupScanCache());
            Features.Add(new FastPostProcessingInit());
            // startup tweaks done by the RiskOfFrames.Early patcher; they take effect at the next launch.
            Features.Add(new EarlyFeature("Parallel Mod Startup Loads", "Start the startup asset loads of known slow mods (CharacterFixer) all at once instead of one after another. Same assets, same result. Takes effect at the next launch."));
            Features.Add(new EarlyFeature("Defer Config Saving During Startup", "BepInEx rewrites a mod's whole config file for every config entry created; during startup each changed file is written once at the end instead. Takes effect at the next launch."));
            Features.Add(new EarlyFeature("Pause Garbage Collection During Startup", "While the game starts up, don't run the garbage collector (it repeatedly scans the multi-GB heap of a big pack while almost nothing is garbage yet). Switched back on at the main menu, or immediately if memory use passes the limit below. Takes effect at the next launch."));
            // Its return value is discarded. This line only adds the limit to the config file; no
            // code here reads it.
            Config.Bind("Pause Garbage Collection During Startup", "Startup Memory Limit (MB)", 5120, new ConfigDescription("If memory use passes this during startup, garbage collection is switched back on right away.", new AcceptableValueRange<int>(1024, 32768)));
            Features.Add(new EarlyFeature("High Loading Priority During Startup", "Give Unity's background loading thread high priority from the moment mods start loading (the game itself only does this later). Back to normal at the main menu. Takes effect at the next launch."));
            Features.Add(new EarlyFeature("Skip Log Stack Traces During Startup", "During startup, info and warning log messages don't record a stack trace (errors still do). Back to normal at the main menu. Takes effect at the next launch."));
            Features.Add(new EarlyFeature("Prefetch Mod Asset Bundles", "Remember which asset bundle files mods open while they load, and at the next launch start opening them all in the background as soon as mods begin loading; each mod gets its bundle already open. Bundles nobody asks for are closed again. Takes effect at the next launch."));
            // The third argument makes this toggle default to off in a new config.
            Features.Add(new EarlyFeature("Graphics Jobs (Next Launch)", "Let Unity prepare drawing on worker threads (its 'graphics jobs' option). Unity only reads this from the game's boot.config file, so RiskOfFrames adds one line there (backup: boot.config.rof-backup) and removes it again when you turn this off. Applies from the NEXT launch, and to every profile while it's on. Off by default: measured anywhere from 14% faster to 9% slower in heavy fights. If you turn it on and later uninstall RiskOfFrames, turn it off and launch once first (or delete that line from boot.config).", false));
            Features.Add(new EarlyFeature("Prefetch Embedded Mod Bundles", "Also prefetch asset bundles that mods load from inside their DLL (a copy is kept in BepInEx/cache/RiskOfFrames-bundles). Off by default: measured slower overall, because the extra background work delays other mods' loads. Takes effect at the next launch.", false));
            Features.Add(new EarlyFeature("Prefetch Game Asset Bundles v2", "Remember which game asset bundles load during startup and start loading them all in the background at the next launch. Off by default: measured no gain, and the extra background loads delay mods' own loads. Takes effect at the next launch.", false));

            // Bind must come before Install, because Install may read config entries or call
            // Disable, which relies on the toggle.
            foreach (var f in Features)
            {
                try
                {
                    f.Bind(Config);
                    f.Install(Harmony);
                    // Available may already be false here if Install called Disable.
                    Log.LogInfo($"{f.Name}: {(f.Available ? (f.Toggle.Value ? "on" : "off") : "not applicable (" + f.UnavailableReason + ")")}");
                }
                catch (Exception e)
                {
                    // If Bind itself threw, Toggle can still be null, and Refresh treats a null
                    // toggle as off.
                    f.Disable("failed to install: " + e.Message);
                    Log.LogError($"{f.Name} failed to install and is disabled: {e}");
                }
            }
            // apply each feature's initial on/off state
            foreach (var f in Features) f.Refresh();

            Application.quitting += FlushEarlyConfigSaves;   // startup-deferred config writes land before the process ends
            // Handlers of an event run in the order they were added, so the deferred config writes
            // are flushed before the early tweaks end.
            Application.quitting += () => EarlyStartupTweaks(true);

            var go = new GameObject("RiskOfFrames.FrameDriver");
            DontDestroyOnLoad(go);
            // HideAndDontSave keeps the object out of the hierarchy and unsaved, and
            // DontDestroyOnLoad keeps it alive across scene changes.
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<FrameDriver>();
        }
    }

    // Common shape of the features above: a config toggle (plus whatever settings the feature needs) and an optional per-frame tick.
    internal abstract class Feature
    {
        public abstract string Name { get; }
        public abstract string Description { get; }
        /// <summary>
        /// Only the default for a new config entry; the current state is Toggle.Value.
        /// </summary>
        public virtual bool DefaultOn => true;
        // Set false when a prerequisite is missing; the log says why.
        public bool Available { get; private set; } = true;
        public string UnavailableReason { get; private set; }
        /// <summary>
        /// Null until Bind runs. The key is Name under the Features section, so renaming a feature
        /// creates a new config key.
        /// </summary>
        public ConfigEntry<bool> Toggle { get; private set; }

        public void Bind(ConfigFile config)
        {
            Toggle = config.Bind("Features", Name, DefaultOn, Description);
            // Editing the setting while the game runs switches the feature at once.
            Toggle.SettingChanged += (_, __) => Refresh();
            BindExtra(config);
        }

        protected virtual void BindExtra(ConfigFile config) { }

        // Any feature may call this from Install when a prerequisite turns out to be missing; the log then says why.
        public void Disable(string reason)
        {
            // Nothing sets this back to true, so once unavailable, a feature stays off whatever
            // its toggle says.
            Available = false;
            UnavailableReason = reason;
            Refresh();
        }

        /// <summary>
        /// The private setter means only Refresh changes this value.
        /// </summary>
        public bool Enabled { get; private set; }

        public void Refresh()
        {
            bool on = Available && Toggle != null && Toggle.Value;
            // With no change there is no callback, so OnEnabled and OnDisabled never run twice in
            // a row.
            if (on == Enabled) return;
            Enabled = on;
            // Enabled is already updated here, so if a callback throws, the flag keeps the
            // requested state and the error is only logged.
            try
            {
                if (on) OnEnabled();
                else OnDisabled();
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"{Name} toggle failed: {e}");
            }
        }

        protected virtual void OnEnabled() { }
        protected virtual void OnDisabled() { }

        /// <summary>
        /// Called once per feature, after Bind, with the shared Harmony instance. A throw here
        /// disables the feature through Awake's catch.
        /// </summary>
        public abstract void Install(Harmony harmony);
        public virtual void Update() { }
        public virtual void LateUpdate() { }
    }
}
