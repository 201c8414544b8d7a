/*
 * Logs run performance to a CSV file. While a Run exists, Update stores each frame's unscaled
 * delta time, and once per interval it passes the window to Write. Write sorts the frames for the
 * 1% low and worst frame and appends a row, adding a header when the file does not exist yet. A
 * prefix on EffectManager.SpawnEffect counts effects into the same window. Sound emitter counts
 * come by reflection from static fields of PointSoundManager. Leaving a run discards the
 * unfinished window.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfFrames
{
    // Appends one line per interval (30 s by default) of a run to a CSV file: frame rate (average and 1% low), worst frame,
    // stage, run time, host/client, player count, enemy and projectile counts, effects spawned per second, and the
    // sound emitter counts of PointSoundManager.
    internal sealed class PerformanceLog : Feature
    {
        public override string Name => "Performance Log";

        public override string Description =>
            "Every 30 s of a run, append frame rate (average, 1% low), stage, host/client, enemy/projectile counts and sound emitter counts to " +
            "BepInEx/RiskOfFrames-perf.csv.";

        private static PerformanceLog instance;
        // every frame of the current window, for the 1% low and the worst frame
        private readonly List<float> frames = new List<float>(4096);
        /// <summary>
        /// -1 means no window is open. The first frame of a run opens one without recording a frame
        /// time.
        /// </summary>
        private float windowStart = -1f;
        /// <summary>
        /// Effects counted since the current window opened. It is reset together with frames.
        /// </summary>
        private long effectsDrawn;
        private string path;
        /// <summary>
        /// Null when PointSoundManager has no such field, and Write then logs -1 for that column.
        /// </summary>
        private static FieldInfo emitterPoolField, timeoutsField;

        private ConfigEntry<float> interval;

        protected override void BindExtra(ConfigFile config)
        {
            interval = config.Bind("Performance Log", "Interval Seconds", 30f,
                new ConfigDescription("Seconds per logged line.", new AcceptableValueRange<float>(5f, 600f)));
        }

        public override void Install(Harmony harmony)
        {
            instance = this;
            // A single fixed file, so rows from every run and session accumulate in it.
            path = Path.Combine(Paths.BepInExRootPath, "RiskOfFrames-perf.csv");
            emitterPoolField = AccessTools.Field(typeof(PointSoundManager), "emitterPool");
            timeoutsField = AccessTools.Field(typeof(PointSoundManager), "timeouts");
            // The three-argument overload is chosen explicitly by its parameter types.
            harmony.Patch(AccessTools.Method(typeof(EffectManager), nameof(EffectManager.SpawnEffect),
                new Type[] { typeof(EffectIndex), typeof(EffectData), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(PerformanceLog), nameof(CountEffect)));
        }

        /// <summary>
        /// Harmony binds this parameter by name to SpawnEffect's transmit argument.
        /// </summary>
        private static void CountEffect(bool transmit)
        {
            if (instance == null || !instance.Enabled) return;
            // Calls made on the server with transmit set are left out. Every other call counts
            // once.
            if (transmit && NetworkServer.active) return;
            instance.effectsDrawn++;
        }

        public override void Update()
        {
            if (!Run.instance)
            {
                // Leaving the run drops the unfinished window, and no row is written for it.
                windowStart = -1f;
                frames.Clear();
                return;
            }
            float now = Time.realtimeSinceStartup;
            if (windowStart < 0f)
            {
                windowStart = now;
                effectsDrawn = 0;
                frames.Clear();
                return;
            }
            frames.Add(Time.unscaledDeltaTime);
            // With the default 30 s, a row is written on the first frame at or past 30 s. The
            // measured length is passed on, so per-second rates use it.
            if (now - windowStart < interval.Value || frames.Count == 0) return;
            try
            {
                // A failure is logged only at debug level, and the window still resets below, so
                // that row is lost rather than retried.
                Write(now - windowStart);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("performance log: " + e.Message);
            }
            windowStart = now;
            effectsDrawn = 0;
            frames.Clear();
        }

        private void Write(float seconds)
        {
            // An ascending sort puts the slowest frames at the end of the list.
            frames.Sort();
            int n = frames.Count;
            // The slowest 1% of frames, with at least one: 1800 frames give 18, and 50 frames give
            // 1.
            int low = Math.Max(1, n / 100);
            double sum = 0;
            for (int i = n - low; i < n; i++) sum += frames[i];
            // The 1% low is that group's frame count over its total time; for example, 18 frames
            // summing to 0.9 s give 20.0 fps. Worst is the longest frame in milliseconds.
            float fps = n / seconds, onePctLow = (float)(low / sum), worst = frames[n - 1] * 1000f;
            // -1 when the field is missing or its value is not an ICollection.
            int emittersPooled = (emitterPoolField?.GetValue(null) as ICollection)?.Count ?? -1;
            int emittersPlaying = (timeoutsField?.GetValue(null) as ICollection)?.Count ?? -1;

            // The header is written only when the file is new.
            bool header = !File.Exists(path);
            string stage = SceneCatalog.mostRecentSceneDef ? SceneCatalog.mostRecentSceneDef.cachedName : "?";
            // stageNumber is 1-based: stages cleared so far plus one.
            string round = Run.instance ? (Run.instance.stageClearCount + 1).ToString() : "";
            string runMin = Run.instance ? (Run.instance.GetRunStopwatch() / 60f).ToString("0.0", CultureInfo.InvariantCulture) : "";
            using (var w = new StreamWriter(path, true))
            {
                if (header) w.WriteLine("time,rofVersion,role,players,stage,stageNumber,runMinutes,"
                    + "avgFps,onePercentLowFps,worstFrameMs,enemies,projectiles,effectsDrawnPerSec,soundEmittersPlaying,soundEmittersPooled");
                // Fields are joined with commas without quoting. The numbers use the invariant
                // culture, so decimals always use a dot; the time is local.
                w.WriteLine(string.Join(",", new[]
                {
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), Plugin.PluginVersion,
                    NetworkServer.active ? "host" : "client",
                    NetworkUser.readOnlyInstancesList.Count.ToString(), stage, round, runMin,
                    fps.ToString("0.0", CultureInfo.InvariantCulture),
                    onePctLow.ToString("0.0", CultureInfo.InvariantCulture),
                    worst.ToString("0", CultureInfo.InvariantCulture),
                    TeamComponent.GetTeamMembers(TeamIndex.Monster).Count.ToString(),
                    InstanceTracker.GetInstancesList<ProjectileController>().Count.ToString(),
                    (effectsDrawn / seconds).ToString("0", CultureInfo.InvariantCulture),
                    emittersPlaying.ToString(), emittersPooled.ToString()
                }));
            }
        }
    }
}
