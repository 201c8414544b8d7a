using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.Rendering;

namespace RiskOfFrames
{
    /// <summary>
    /// During startup the loading screen is paced by the fps_max / vsync_count settings
    /// (SettingsConVars.FpsMaxConVar / VSyncCountConVar). This removes the frame-rate cap and vsync for as
    /// long as the loading screen is up, then restores the user's settings as soon as loading has finished.
    /// While overriding, the ConVars keep reporting the user's own values.
    /// </summary>
    internal sealed class UncappedLoading : Feature
    {
        /// <summary>
        /// Shared with OnLoadDone; once false the override is never reapplied in this process.
        /// </summary>
        private static bool active = true;
        private static bool overriding;
        private static int userTargetFrameRate;
        private static int userVSyncCount;

        public override string Name { get { return "Uncapped Loading Screen"; } }
        public override string Description { get { return "Run the startup loading screen with no FPS cap or vsync so loading isn't paced by your refresh rate. Your FPS cap and vsync settings are restored as soon as loading finishes."; } }

        public override void Install(Harmony harmony)
        {
            // Captured before any override so a restore without a set call still returns to the
            // starting values.
            userTargetFrameRate = Application.targetFrameRate;
            userVSyncCount = QualitySettings.vSyncCount;

            var fpsType = AccessTools.TypeByName("RoR2.SettingsConVars+FpsMaxConVar");
            var vsyncType = AccessTools.TypeByName("RoR2.SettingsConVars+VSyncCountConVar");
            if (fpsType == null || vsyncType == null)
            {
                Disable("fps_max / vsync_count convars not found");
                return;
            }
            harmony.Patch(AccessTools.DeclaredMethod(fpsType, "SetString"),
                prefix: new HarmonyMethod(typeof(UncappedLoading), nameof(FpsMaxSetPrefix)));
            harmony.Patch(AccessTools.DeclaredMethod(fpsType, "GetString"),
                postfix: new HarmonyMethod(typeof(UncappedLoading), nameof(FpsMaxGetPostfix)));
            harmony.Patch(AccessTools.DeclaredMethod(vsyncType, "SetString"),
                prefix: new HarmonyMethod(typeof(UncappedLoading), nameof(VSyncSetPrefix)));
            harmony.Patch(AccessTools.DeclaredMethod(vsyncType, "GetString"),
                postfix: new HarmonyMethod(typeof(UncappedLoading), nameof(VSyncGetPostfix)));

            // As soon as load finishes, restore the user's settings.
            RoR2Application.onLoad += OnLoadDone;
        }

        // Remember the user's own values when the real ConVars are set, so re-reading them during the
        // loading window can report - and persist - what the user chose rather than our temporary override.
        private static void FpsMaxSetPrefix(string newValue) { if (TextSerialization.TryParseInvariant(newValue, out int v)) userTargetFrameRate = v; }
        /// <summary>
        /// Only values that parse as integers are remembered; others leave the stored value
        /// unchanged.
        /// </summary>
        private static void VSyncSetPrefix(string newValue) { if (TextSerialization.TryParseInvariant(newValue, out int v)) userVSyncCount = v; }
        /// <summary>
        /// While overriding, reads return the user's value, so the settings saved to disk hold the
        /// user's choice rather than -1 or 0.
        /// </summary>
        private static void FpsMaxGetPostfix(ref string __result) { if (overriding) __result = TextSerialization.ToStringInvariant(userTargetFrameRate); }
        private static void VSyncGetPostfix(ref string __result) { if (overriding) __result = TextSerialization.ToStringInvariant(userVSyncCount); }

        // Runs while the loading screen is up and is re-applied every Update. Once loading has finished it
        // hands off to OnLoadDone.
        public override void Update()
        {
            if (!active) return;
            // onLoad may not fire for this instance, so finishing is also detected by polling.
            if (RoR2Application.loadFinished) { OnLoadDone(); return; }

            overriding = true;
            // Reapplied each frame because the game's settings code may set these again while
            // loading.
            if (QualitySettings.vSyncCount != 0) QualitySettings.vSyncCount = 0;
            if (Application.targetFrameRate != -1) Application.targetFrameRate = -1;
        }

        private void OnLoadDone()
        {
            if (!active) return;
            active = false;
            RestoreUserSettings();
        }

        protected override void OnDisabled()
        {
            RestoreUserSettings();
        }

        private static void RestoreUserSettings()
        {
            // Nothing is restored unless this feature actually overrode the values.
            if (!overriding) return;
            overriding = false;
            QualitySettings.vSyncCount = userVSyncCount;
            Application.targetFrameRate = userTargetFrameRate;
        }
    }

    /// <summary>
    /// While loading, only every Nth frame is rendered (OnDemandRendering.renderFrameInterval); Update and
    /// FixedUpdate keep running every frame, so the loading work itself is not slowed. Rendering every frame
    /// is restored as soon as loading finishes.
    /// </summary>
    internal sealed class LeanLoadingScreen : RaisedWhileLoading
    {
        private ConfigEntry<int> interval;

        public override string Name { get { return "Draw Loading Screen Less Often"; } }
        public override string Description { get { return "During startup only draw every few frames of the loading screen (the loading work itself runs every frame), so less time goes into redrawing it. Normal rendering is back as soon as loading finishes."; } }

        protected override void BindExtra(ConfigFile config)
        {
            // 1 draws every frame, that is no skipping; 30 is the upper bound accepted.
            interval = config.Bind("Draw Loading Screen Less Often", "Draw Every N Frames", 6,
                new ConfigDescription("While loading, draw one frame out of this many.", new AcceptableValueRange<int>(1, 30)));
        }

        // Nothing is kept: the loading screen is put back to rendering every frame.
        protected override void Keep() { }

        protected override void Raise()
        {
            if (OnDemandRendering.renderFrameInterval != interval.Value) OnDemandRendering.renderFrameInterval = interval.Value;
        }

        protected override void PutBack()
        {
            // 1 means render every frame.
            OnDemandRendering.renderFrameInterval = 1;
        }
    }

    /// <summary>
    /// Shape shared by the features that raise an engine or game value while loading (the frame interval above and the
    /// features below): the value found is kept, raised every frame until loading finishes, and put back when loading
    /// finishes or the toggle goes off.
    /// </summary>
    internal abstract class RaisedWhileLoading : Feature
    {
        private bool active = true;
        private bool overriding;

        public override void Install(Harmony harmony)
        {
            RoR2Application.onLoad += Done;
        }

        protected override void OnEnabled()
        {
            Apply();
        }

        public override void Update()
        {
            if (!active) return;
            if (RoR2Application.loadFinished) { Done(); return; }
            Apply();
        }

        private void Apply()
        {
            // After loading ends, enabling the feature again does not raise the value again.
            if (!active) return;
            if (!overriding)
            {
                Keep();
                overriding = true;
            }
            Raise();
        }

        private void Done()
        {
            if (!active) return;
            active = false;
            Restore();
        }

        protected override void OnDisabled()
        {
            Restore();
        }

        private void Restore()
        {
            if (!overriding) return;
            overriding = false;
            PutBack();
        }

        protected abstract void Keep();
        protected abstract void Raise();
        protected abstract void PutBack();
    }

    /// <summary>
    /// While loading, Unity gets more of each frame and a bigger buffer for uploading the textures and meshes
    /// loaded in the background (QualitySettings.asyncUploadTimeSlice / asyncUploadBufferSize). The user's values
    /// are put back as soon as loading finishes.
    /// </summary>
    internal sealed class FasterLoadingUploads : RaisedWhileLoading
    {
        private const int LoadingTimeSliceMs = 8;
        private const int LoadingBufferSizeMb = 32;
        private int userTimeSlice;
        private int userBufferSize;

        public override string Name { get { return "Faster Loading Uploads"; } }
        public override string Description { get { return "While the game is loading, let Unity spend more of each frame, with a bigger buffer, uploading textures and meshes. Your settings are back as soon as loading finishes."; } }

        protected override void Keep()
        {
            userTimeSlice = QualitySettings.asyncUploadTimeSlice;
            userBufferSize = QualitySettings.asyncUploadBufferSize;
        }

        protected override void Raise()
        {
            // Values the user already set higher are kept.
            if (QualitySettings.asyncUploadTimeSlice < LoadingTimeSliceMs) QualitySettings.asyncUploadTimeSlice = LoadingTimeSliceMs;
            if (QualitySettings.asyncUploadBufferSize < LoadingBufferSizeMb) QualitySettings.asyncUploadBufferSize = LoadingBufferSizeMb;
        }

        protected override void PutBack()
        {
            QualitySettings.asyncUploadTimeSlice = userTimeSlice;
            QualitySettings.asyncUploadBufferSize = userBufferSize;
        }
    }

    /// <summary>
    /// The game runs its system initializers (SystemInitializerAttribute) as a coroutine that hands the frame back
    /// whenever its per-frame budget, FRAME_TIME_THRESHOLD_MS, is used up. While loading the budget is raised so
    /// they finish in fewer frames; the game's value is put back as soon as loading finishes.
    /// </summary>
    internal sealed class FastSystemInitializers : RaisedWhileLoading
    {
        private const long LoadingThresholdMs = 100;
        private long gameThreshold;
        private FieldInfo threshold;

        public override string Name { get { return "Fast System Initializers"; } }
        public override string Description { get { return "While the game is loading, let its startup initializers run longer each frame before the loading screen is drawn again, so they finish in fewer frames. The game's own budget is back as soon as loading finishes."; } }

        public override void Install(Harmony harmony)
        {
            threshold = AccessTools.Field(typeof(SystemInitializerAttribute), "FRAME_TIME_THRESHOLD_MS");
            if (threshold == null)
            {
                Disable("SystemInitializerAttribute.FRAME_TIME_THRESHOLD_MS not found");
                return;
            }
            base.Install(harmony);
        }

        protected override void Keep()
        {
            gameThreshold = (long)threshold.GetValue(null);
        }

        protected override void Raise()
        {
            if ((long)threshold.GetValue(null) < LoadingThresholdMs) threshold.SetValue(null, LoadingThresholdMs);
        }

        protected override void PutBack()
        {
            threshold.SetValue(null, gameThreshold);
        }
    }

    /// <summary>
    /// ContentManager.LoadContentPacks returns a coroutine that gives up a whole frame after every step. Its
    /// coroutine is wrapped so that, while loading, steps (nested coroutines included) run back to back until the
    /// frame's time budget is used; anything else it yields (an AsyncOperation) is passed on unchanged.
    /// </summary>
    internal sealed class FastContentLoading : Feature
    {
        private const long FrameBudgetMs = 50;
        private static FastContentLoading instance;

        public override string Name { get { return "Fast Content Loading"; } }
        public override string Description { get { return "While the game loads its content packs, run many loading steps in each frame instead of one, so content loads in fewer frames. Same content loaded."; } }

        public override void Install(Harmony harmony)
        {
            instance = this;
            var load = AccessTools.Method(typeof(ContentManager), "LoadContentPacks", new[] { typeof(IProgress<float>) });
            if (load == null)
            {
                Disable("ContentManager.LoadContentPacks not found");
                return;
            }
            harmony.Patch(load, postfix: new HarmonyMethod(typeof(FastContentLoading), nameof(LoadContentPacksPostfix)));
        }

        private static void LoadContentPacksPostfix(ref IEnumerator __result)
        {
            if (instance.Enabled && !RoR2Application.loadFinished) __result = Batched(__result);
        }

        private static IEnumerator Batched(IEnumerator routine)
        {
            var steps = new Stack<IEnumerator>();
            steps.Push(routine);
            var watch = System.Diagnostics.Stopwatch.StartNew();
            while (steps.Count > 0)
            {
                IEnumerator top = steps.Peek();
                if (!top.MoveNext()) { steps.Pop(); continue; }
                object current = top.Current;
                // Nested coroutines run in place, as the engine runs them.
                if (current is IEnumerator nested) { steps.Push(nested); continue; }
                // A frame yield is skipped while the budget lasts; once the toggle goes off or loading has
                // finished every yield is passed on again.
                if (current == null && instance.Enabled && !RoR2Application.loadFinished && watch.ElapsedMilliseconds < FrameBudgetMs) continue;
                yield return current;
                watch.Restart();
            }
        }
    }

    /// <summary>
    /// Goes straight past the splash screen (SplashScreenController.Start finishes it at once) and the intro
    /// cutscene (IntroCutsceneController.shouldSkip reads true) while on, without touching the user's splash_skip
    /// and intro_skip settings.
    /// </summary>
    internal sealed class SkipSplashAndIntro : Feature
    {
        private static SkipSplashAndIntro instance;
        private static MethodInfo finish;

        public override string Name { get { return "Skip Splash And Intro"; } }
        public override string Description { get { return "At startup go straight past the splash screen and the intro cutscene. The game's own splash_skip / intro_skip settings are left as they are."; } }

        public override void Install(Harmony harmony)
        {
            instance = this;
            var start = AccessTools.Method(typeof(SplashScreenController), "Start");
            finish = AccessTools.Method(typeof(SplashScreenController), "Finish");
            var shouldSkip = AccessTools.PropertyGetter(typeof(IntroCutsceneController), "shouldSkip");
            if (start == null || finish == null || shouldSkip == null)
            {
                Disable("splash screen / intro cutscene not found");
                return;
            }
            harmony.Patch(start, prefix: new HarmonyMethod(typeof(SkipSplashAndIntro), nameof(SplashStartPrefix)));
            harmony.Patch(shouldSkip, postfix: new HarmonyMethod(typeof(SkipSplashAndIntro), nameof(ShouldSkipPostfix)));
        }

        private static bool SplashStartPrefix(object __instance)
        {
            if (!instance.Enabled) return true;
            finish.Invoke(__instance, null);
            return false;
        }

        private static void ShouldSkipPostfix(ref bool __result)
        {
            if (instance.Enabled) __result = true;
        }
    }
}
