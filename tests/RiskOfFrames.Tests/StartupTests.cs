/*
 * StartupLaunches is a class fixture: xUnit builds it once for StartupLaunchTests, running four
 * launches in sequence, each on the folder the previous step left behind. Dispose deletes that
 * folder afterwards. The launch tests only read the four logs, using Line for the first line
 * containing a text and Number for a regex capture. StartupTests runs inside the already started
 * game instead. It counts calls to the patcher bridge with Harmony postfixes while flipping the
 * loaded flag, and it checks that engine settings survive a feature being switched off and on
 * after loading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using HarmonyLib;
using Mono.Cecil;
using RoR2;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace RiskOfFrames.Tests
{
    // Four launches of the example on one game folder: the first with the user's fps_max / vsync_count saved in the
    // game's config.cfg; the next with the loading-screen features switched off in the mod's config; the third after
    // two mods were updated (CustomEmotesAPI, RiskOfFrames) and the patcher was removed; a fourth on a damaged scan cache.
    public sealed class StartupLaunches : IDisposable
    {
        /// <summary>
        /// Each of these is set to false before the second launch, so the second log is the
        /// baseline with the loading features off.
        /// </summary>
        public static readonly string[] LoadingFeatures = { "Uncapped Loading Screen", "Draw Loading Screen Less Often", "Fast Content Loading", "Fast System Initializers", "Faster Loading Uploads", "Skip Splash And Intro" };
        public readonly string Game = Launch.NewGameFolder();
        public readonly string First, Second, Third, Fourth;

        public StartupLaunches()
        {
            string userConfig = Path.Combine(Game, "Risk of Rain 2_Data", "Config", "config.cfg");
            Directory.CreateDirectory(Path.GetDirectoryName(userConfig));
            // These user values are what the first launch must report fps_max and vsync_count
            // reading while the loading screen runs uncapped.
            File.WriteAllText(userConfig, "fps_max 144\nvsync_count 2\n");
            First = Launch.Run(Game);
            foreach (string feature in LoadingFeatures) Launch.SetConfig(Game, feature, "false");
            Second = Launch.Run(Game);
            foreach (string mod in new[] { "CustomEmotesAPI.dll", "RiskOfFrames.dll" })
            {
                // Mono.Cecil opens the assembly for writing. Giving it a new module id changes its
                // identity without touching its code, and Write saves it back over the same file.
                using var module = ModuleDefinition.ReadModule(Path.Combine(Game, "BepInEx", "plugins", mod), new ReaderParameters { ReadWrite = true });
                module.Mvid = Guid.NewGuid();
                module.Write();
            }
            File.Delete(Path.Combine(Game, "BepInEx", "patchers", "RiskOfFrames.Early.dll"));
            Third = Launch.Run(Game);
            // the right header, but member records that no longer resolve
            string cache = Path.Combine(Game, "BepInEx", "cache", "RiskOfFrames-scancache.txt");
            // Every line starting with "M|" keeps only its fourth field after two zeros:
            // "M|a|b|c|d" becomes "M|0|0|c". All other lines stay as they were.
            File.WriteAllLines(cache, File.ReadAllLines(cache).Select(l => l.StartsWith("M|") ? "M|0|0|" + l.Split('|')[3] : l));
            Fourth = Launch.Run(Game);
        }

        public void Dispose() => Directory.Delete(Game, true);

        /// <summary>
        /// This returns the first log line containing start, trimmed of a trailing carriage return.
        /// First throws when no line matches.
        /// </summary>
        public static string Line(string log, string start) => log.Split('\n').First(l => l.Contains(start)).Trim();
        /// <summary>
        /// Only the first capture group of the first match is parsed.
        /// </summary>
        public static int Number(string log, string pattern) => int.Parse(Regex.Match(log, pattern).Groups[1].Value);
    }

    /// <summary>
    /// Every test here shares the one StartupLaunches instance, so the four launches run once for
    /// the whole class.
    /// </summary>
    public sealed class StartupLaunchTests : IClassFixture<StartupLaunches>
    {
        private readonly StartupLaunches launches;
        public StartupLaunchTests(StartupLaunches launches) => this.launches = launches;

        [Fact]
        public void UncappedLoadingScreen_LoadsWithoutCapOrVsync_WhileTheSettingsReadTheUsersValues()
        {
            Assert.Contains("while loading: targetFrameRate -1, vSyncCount 0, fps_max reads 144, vsync_count reads 2,", launches.First);
            // After loading, the user's 144 and 2 are applied to the engine.
            Assert.Contains("after loading: targetFrameRate 144, vSyncCount 2,", launches.First);
            Assert.Contains("while loading: targetFrameRate 144, vSyncCount 2,", launches.Second);
        }

        [Fact]
        public void DrawLoadingScreenLessOften_DrawsOneFrameInSixWhileLoading()
        {
            Assert.Contains("renderFrameInterval 6,", StartupLaunches.Line(launches.First, "while loading:"));
            Assert.Contains("renderFrameInterval 1,", StartupLaunches.Line(launches.First, "after loading:"));
            const string loading = @"Loading finished after (\d+) frames \(loading screen drawn (\d+) times\)";
            var first = Regex.Match(launches.First, loading);
            // At most one frame in six plus one may be drawn. For example, 60 loading frames allow
            // up to 11 draws.
            Assert.InRange(int.Parse(first.Groups[2].Value), 0, int.Parse(first.Groups[1].Value) / 6 + 1);
            var second = Regex.Match(launches.Second, loading);
            // With the feature off in the second launch, every loading frame is drawn.
            Assert.Equal(second.Groups[1].Value, second.Groups[2].Value);
        }

        [Fact]
        public void FasterLoadingUploads_RaisesTheUploadSliceAndBufferWhileLoading()
        {
            Assert.Contains("asyncUploadTimeSlice 8, asyncUploadBufferSize 32,", StartupLaunches.Line(launches.First, "while loading:"));
            Assert.Contains("asyncUploadTimeSlice 2, asyncUploadBufferSize 4,", StartupLaunches.Line(launches.First, "after loading:"));
        }

        [Fact]
        public void FastSystemInitializers_RunUnderTheRaisedBudget()
        {
            Assert.Matches(@"System initializers: 5 ran in \d+ frames \(frame budget 100 ms\)", launches.First);
            // With the feature off, the initializers run under the 22 ms budget, the same value
            // EngineSettings reads back below.
            Assert.Matches(@"System initializers: 5 ran in \d+ frames \(frame budget 22 ms\)", launches.Second);
        }

        [Fact]
        public void FastContentLoading_LoadsTheSameContentInFewerFrames()
        {
            const string content = @"Content packs loaded in (\d+) frames: (.*)";
            var on = Regex.Match(launches.First, content);
            var off = Regex.Match(launches.Second, content);
            Assert.Equal(off.Groups[2].Value.Trim(), on.Groups[2].Value.Trim());
            // The same packs, in the same order, must load in at most a quarter of the baseline
            // frames: 40 frames off allow at most 10 frames on.
            Assert.InRange(int.Parse(on.Groups[1].Value), 0, int.Parse(off.Groups[1].Value) / 4);
        }

        [Fact]
        public void SkipSplashAndIntro_GoesStraightToTheTitle_LeavingTheUsersSkipSettings()
        {
            Assert.Contains("Splash screen finished after 0 frames", launches.First);
            Assert.Contains("Loading scene: title", launches.First);
            Assert.DoesNotContain("Loading scene: intro", launches.First);
            // Skipping happens without writing the user's splash_skip and intro_skip settings,
            // which both stay 0.
            Assert.Contains("splash_skip 0, intro_skip 0", StartupLaunches.Line(launches.First, "after loading:"));
            Assert.True(StartupLaunches.Number(launches.Second, @"Splash screen finished after (\d+) frames") > 60);
            Assert.Contains("Loading scene: intro", launches.Second);
        }

        [Fact]
        public void StartupScanCache_ReplaysBothScansNextLaunch_AndRescansAll_WhenAModChanged()
        {
            // Both patterns take the count from cache, the count scanned and the resulting totals.
            // The attribute pattern also takes the fingerprint.
            const string attributes = @"attribute scan [\d.]+s \((\d+) assemblies from cache, (\d+) scanned, (\d+ attributes registered, fingerprint \w+)\)";
            const string conVars = @"console-variable scan [\d.]+s \((\d+) assemblies from cache, (\d+) scanned, (\d+ console variables)\)";
            string Scans(string log)
            {
                var a = Regex.Match(log, attributes);
                var c = Regex.Match(log, conVars);
                Assert.True(a.Success && c.Success);
                // The attribute counts become live or cached and none or scanned. The
                // console-variable counts stay as numbers. For example, 0 cached and 1 scanned for
                // both scans reads "live/scanned 0/1: …".
                return $"{(a.Groups[1].Value == "0" ? "live" : "cached")}/{(a.Groups[2].Value == "0" ? "none" : "scanned")} {c.Groups[1].Value}/{c.Groups[2].Value}: {a.Groups[3].Value}, {c.Groups[3].Value}";
            }
            string first = Scans(launches.First);
            Assert.StartsWith("live/scanned 0/1: ", first);
            // The second launch must replay both scans from the cache with nothing scanned, yet
            // register the same totals and fingerprint.
            Assert.Equal(first.Replace("live/scanned 0/1", "cached/none 1/0"), Scans(launches.Second));
            // The changed mods force a full rescan, which matches the first launch.
            Assert.Equal(first, Scans(launches.Third));
            // With the damaged member records, the attribute scan is both served from cache and
            // rescanned. The console-variable scan is still fully cached, and the totals must not
            // change.
            Assert.Equal(first.Replace("live/scanned 0/1", "cached/scanned 1/0"), Scans(launches.Fourth));
            // System initializers still run when the scans are replayed from cache.
            Assert.Contains("System initializers: 5 ran", launches.Second);
            Assert.True(File.Exists(Path.Combine(launches.Game, "BepInEx", "cache", "RiskOfFrames-scancache.txt")));
        }

        [Fact]
        public void FastPostProcessingInit_ListsOnlyTheLibrarysUsers_ThenUsesTheCache_AndRelistsWhenOneChanged()
        {
            string listed = StartupLaunches.Line(launches.First, "Fast Post-Processing Init: listed");
            Assert.Contains("Unity.Postprocessing.Runtime", listed);
            Assert.Contains("RoR2", listed);
            // The other updated mod does not use the post-processing library, so it must stay off
            // the list.
            Assert.DoesNotContain("CustomEmotesAPI", listed);
            Assert.Contains("Fast Post-Processing Init: 5 effect classes from cache", launches.Second);
            // After the mods changed, the third launch builds the list again instead of reading
            // the cache.
            Assert.Contains("Fast Post-Processing Init: listed", launches.Third);
            string types = StartupLaunches.Line(launches.First, "Post-processing effect types (5): ");
            Assert.Contains("RoR2.PostProcess.RampFog", types);
            // Whether the types were found by listing or read from the cache, the same effect
            // types must be reported.
            Assert.Equal(types, StartupLaunches.Line(launches.Second, "Post-processing effect types"));
            Assert.Equal(types, StartupLaunches.Line(launches.Third, "Post-processing effect types"));
            Assert.True(File.Exists(Path.Combine(launches.Game, "BepInEx", "cache", "RiskOfFrames-ppcache.txt")));
        }

        [Fact]
        public void BridgeToThePatcher_IsSilentWithoutThePatcher()
        {
            // Without the patcher, the third log must show no bridge messages at all, while
            // loading still finishes.
            foreach (string absent in new[] { "startup tweaks", "config flush failed", "Garbage collection", "Config saves" })
                Assert.DoesNotContain(absent, launches.Third);
            Assert.Contains("Loading finished after", launches.Third);
        }
    }

    [Collection("game")]
    public sealed class StartupTests
    {
        /// <summary>
        /// The counts are keyed by method name and kept in a static field, because Harmony
        /// postfixes must be static. Harmony fills __originalMethod with the patched method.
        /// </summary>
        private static readonly Dictionary<string, int> calls = new Dictionary<string, int>();
        private static void Count(MethodBase __originalMethod) => calls[__originalMethod.Name] = calls.TryGetValue(__originalMethod.Name, out int n) ? n + 1 : 1;
        private static int Calls(string name) => calls.TryGetValue(name, out int n) ? n : 0;

        [Fact]
        public void FrameDriver_ChecksTheStartupTweaksUntilLoaded_ThenFlushesAndEndsOnce_AndQuittingDoesBoth()
        {
            // A unique Harmony id lets UnpatchAll in the finally block remove only these patches.
            var harmony = new Harmony("tests.startup.bridge");
            var loadFinished = AccessTools.Property(typeof(RoR2Application), "loadFinished");
            // A separate FrameDriver is added so its per-frame checks can be counted.
            var driver = new GameObject("bridge test").AddComponent<FrameDriver>();
            try
            {
                foreach (string method in new[] { "RiskOfFrames.Early.StartupTweaks:Check", "RiskOfFrames.Early.StartupTweaks:End", "RiskOfFrames.Early.ConfigSaveDeferral:Flush" })
                    harmony.Patch(AccessTools.Method(method), postfix: new HarmonyMethod(typeof(StartupTests), nameof(Count)));
                // The setter is reached through reflection so the test can pretend loading has not
                // finished.
                loadFinished.SetValue(null, false);
                GameFixture.Frames(5);
                // Five frames while loading give exactly five Check calls and no End or Flush, so
                // this driver is the only caller.
                Assert.Equal((5, 0, 0), (Calls("Check"), Calls("End"), Calls("Flush")));
                loadFinished.SetValue(null, true);
                GameFixture.Frames(5);
                // Checks continue after loading, at least two of the five frames, while End and
                // Flush each run only once.
                Assert.True(Calls("Check") >= 7);
                Assert.Equal((1, 1), (Calls("End"), Calls("Flush")));

                // The private static field behind Application.quitting holds the combined delegate
                // of all subscribers.
                var quitting = (Action)typeof(Application).GetField("quitting", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                // Only handlers declared by Plugin or a type nested in it are invoked, so other
                // subscribers are not triggered and nothing actually quits.
                foreach (var handler in quitting.GetInvocationList().Where(d => d.Method.DeclaringType == typeof(Plugin) || d.Method.DeclaringType.DeclaringType == typeof(Plugin)))
                    handler.DynamicInvoke();
                // Quitting runs End and Flush again, even though loading already ran them once.
                Assert.Equal((2, 2), (Calls("End"), Calls("Flush")));
            }
            finally
            {
                // The flag is restored and the driver destroyed before unpatching. The frame lets
                // the destroy finish.
                loadFinished.SetValue(null, true);
                UnityEngine.Object.Destroy(driver);
                GameFixture.Frames(1);
                harmony.UnpatchAll("tests.startup.bridge");
            }
        }

        /// <summary>
        /// The six values come out space-separated in this order: target frame rate, vsync count,
        /// render frame interval, upload time slice, upload buffer size and the initializer frame
        /// threshold.
        /// </summary>
        private static string EngineSettings() => string.Join(" ", Application.targetFrameRate, QualitySettings.vSyncCount, OnDemandRendering.renderFrameInterval,
            QualitySettings.asyncUploadTimeSlice, QualitySettings.asyncUploadBufferSize, AccessTools.Field(typeof(SystemInitializerAttribute), "FRAME_TIME_THRESHOLD_MS").GetValue(null));

        [Theory]
        [InlineData("Draw Loading Screen Less Often")]
        [InlineData("Fast System Initializers")]
        public void AfterLoading_TheGamesValuesStay_WhenALoadingFeatureIsSwitchedOffAndOnAgain(string name)
        {
            var feature = GameFixture.Feature(name);
            // The after-loading values must already be in place, and switching the feature off and
            // on must not bring back loading values such as an interval of 6 or a 100 ms budget.
            Assert.Equal("-1 1 1 2 4 22", EngineSettings());
            feature.Toggle.Value = false;
            GameFixture.Frames(2);
            feature.Toggle.Value = true;
            GameFixture.Frames(2);
            Assert.True(feature.Enabled);
            Assert.Equal("-1 1 1 2 4 22", EngineSettings());
        }
    }
}
