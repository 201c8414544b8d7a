using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using Xunit;

namespace RiskOfFrames.Tests
{
    // The patcher's jobs, each through launches of the example on a game folder of its own (EarlyPatcher.Initialize as
    // the preloader calls it, then the plugin assemblies' loads); a second launch on the same folder is the next one.
    public class PatcherTests : IDisposable
    {
        private const string Early = "[Info   :RiskOfFrames.Early] ";

        // Each test's game folder, after its first launch (the install), with the test plugin next to the mods.
        private readonly string game = NewGame();

        public void Dispose() => Directory.Delete(game, true);

        private static string NewGame()
        {
            string folder = Launch.NewGameFolder();
            Launch.Run(folder, 1);
            string bin = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string configuration = Path.GetFileName(Path.GetDirectoryName(bin));
            File.Copy(Path.Combine(bin, "..", "..", "..", "..", "PatcherProbe", "bin", configuration, "netstandard2.1", "PatcherProbe.dll"),
                Path.Combine(folder, "BepInEx", "plugins", "PatcherProbe.dll"));
            return folder;
        }

        private string Plugins(string file) => Path.Combine(game, "BepInEx", "plugins", file);
        private string Cache(string file) => Path.Combine(game, "BepInEx", "cache", file);
        private string Data(string file) => Path.Combine(game, "Risk of Rain 2_Data", file);

        private static void WriteBundle(string path, string name, int padding)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "UnityFS\n" + name + "\n" + new string('x', padding));
        }

        // The startup memory limit the patcher settles on for a configured limit: at most a third of the memory.
        private static long Capped(long megabytes) =>
            Math.Min(megabytes, Math.Max(1024, (GC.GetGCMemoryInfo().TotalAvailableMemoryBytes >> 20) / 3));

        [Theory]
        [InlineData(null)]
        [InlineData("gfx-enable-gfx-jobs=0")]
        public void GraphicsJobs_AddsOrReplacesTheLineNextLaunch_AndPutsItBackWhenOff(string existingLine)
        {
            string bootConfig = Data("boot.config");
            if (existingLine != null) File.AppendAllText(bootConfig, existingLine + "\n");
            string[] original = File.ReadAllLines(bootConfig);

            Launch.SetConfig(game, "Graphics Jobs (Next Launch)", "true");
            Launch.Run(game);
            string[] on = File.ReadAllLines(bootConfig);
            Assert.Single(on, "gfx-enable-gfx-jobs=1");
            Assert.Equal(original.Length + (existingLine == null ? 1 : 0), on.Length);
            Assert.Equal(original, File.ReadAllLines(bootConfig + ".rof-backup"));
            Assert.Equal(existingLine == null ? "added" : "replaced:" + existingLine, File.ReadAllText(Cache("RiskOfFrames-bootconfig.txt")));

            Launch.SetConfig(game, "Graphics Jobs (Next Launch)", "false");
            Launch.Run(game);
            Assert.Equal(original, File.ReadAllLines(bootConfig));
            Assert.False(File.Exists(Cache("RiskOfFrames-bootconfig.txt")));
        }

        [Fact]
        public void DeferConfigSaving_CollapsesStartupSaves_LosesNoValue_AndLaterSavesWriteAtOnce()
        {
            string log = Launch.Run(game);
            var collapsed = Regex.Match(log, @"Config saves: (\d+) startup saves collapsed into (\d+) file writes");
            Assert.True(collapsed.Success, log);
            Assert.True(int.Parse(collapsed.Groups[1].Value) > int.Parse(collapsed.Groups[2].Value), collapsed.Value);
            string config = File.ReadAllText(Launch.Config(game));
            Assert.Contains("Startup Memory Limit (MB) = 5120", config);
            Assert.Contains("Prefetch Game Asset Bundles v2 = false", config);
            Assert.Contains("Probe: late save on disk: True", log);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void StartupTweaks_HoldDuringStartupOnlyWhenOn_AndEndPutsThemBack(bool on)
        {
            foreach (string toggle in new[] { "Pause Garbage Collection During Startup", "High Loading Priority During Startup", "Skip Log Stack Traces During Startup" })
                Launch.SetConfig(game, toggle, on ? "true" : "false");
            string log = Launch.Run(game);
            Assert.Contains(on ? "Probe: startup: GC Disabled, loading priority High, stack traces None/None"
                : "Probe: startup: GC Enabled, loading priority BelowNormal, stack traces ScriptOnly/ScriptOnly", log);
            Assert.Contains("Probe: after startup: GC Enabled, loading priority BelowNormal, stack traces ScriptOnly/ScriptOnly", log);
            Assert.Equal(on, Regex.IsMatch(log, @"Garbage collection resumed after [\d.]+s \(startup finished\)"));
        }

        // A memory limit the file doesn't hold, or one under 1024 MB, leaves the default (5120 MB, capped). A heap past the
        // limit during startup (the test plugin holds that much) resumes collection before startup has finished.
        [Theory]
        [InlineData("512", 5120, 0)]
        [InlineData(null, 5120, 0)]
        [InlineData("1024", 1024, 1100)]
        public void Settings_MemoryLimitFromTheConfigFile_DefaultWhenAbsentOrUnder1024(string limit, long expected, int heldMb)
        {
            string config = Launch.Config(game);
            if (limit != null) Launch.SetConfig(game, "Startup Memory Limit (MB)", limit);
            else File.WriteAllLines(config, File.ReadAllLines(config).Where(l => !l.StartsWith("Startup Memory Limit")));
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", "test.PatcherProbe.cfg"), "[Probe]\nHeld During Startup (MB) = " + heldMb + "\n");
            string log = Launch.Run(game);
            Assert.Matches(@"Garbage collection paused for startup \(heap \d+ MB, limit " + Capped(expected) + " MB\\)", log);
            Assert.Contains(heldMb > 0 ? "(memory limit reached); heap" : "(startup finished); heap", log);
        }

        // A bundle changed since it was recorded has another CRC: its prefetch fails and the game loads it itself. A stage's
        // scene bundle (loaded after loading has finished) and the test plugin's own bundle outside StreamingAssets load
        // normally, never recorded; the latter isn't prefetched even when the list names it.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void GameBundlePrefetch_RecordsStartupBundles_AndHandsThemToAddressablesNextLaunch(bool changedSince)
        {
            string bundles = Data(Path.Combine("StreamingAssets", "aa", "StandaloneWindows64")), own = Plugins(Path.Combine("aa", "probe-own.bundle"));
            WriteBundle(Path.Combine(bundles, "ror2-base-golemplains_scenes_all.bundle"), "ror2-base-golemplains_scenes_all", 100);
            WriteBundle(own, "probe-own", 100);
            Launch.SetConfig(game, "Prefetch Game Asset Bundles v2", "true");
            Launch.Run(game);
            string list = Cache("RiskOfFrames-bundles.txt.new");
            Assert.Equal(2, File.ReadAllLines(list).Length);

            // the game's own two startup bundles, laid out by the example
            if (changedSince) WriteBundle(Path.Combine(bundles, "ror2-base-ui_assets_all.bundle"), "ror2-base-ui_assets_all", 200);
            File.AppendAllText(list, own + "|" + AccessTools.Method(typeof(UnityEngine.AssetBundle), "Crc32").Invoke(null, new object[] { File.ReadAllBytes(own) }) + "\n");
            string log = Launch.Run(game);
            Assert.Contains(Early + "Bundle prefetch: started 2 game asset bundles in the background", log);
            Assert.Equal(!changedSince, log.Contains(Early + "Bundle prefetch: all 2 prefetched bundles were used"));
            Assert.Contains(Early + "Bundle prefetch: recorded 2 startup bundles; " + (changedSince ? 1 : 2) + " served from prefetch, " + (changedSince ? 1 : 0) + " prefetched", log);
            Assert.Equal(changedSince, log.Contains("CRC Mismatch"));
            Assert.Contains("Probe: opened aa/probe-own.bundle: probe-own", log);
            Assert.Contains("Probe: opened ror2-base-golemplains_scenes_all.bundle: ror2-base-golemplains_scenes_all", log);
            Assert.DoesNotContain("Failed to load startup bundle", log);
            Assert.DoesNotContain("can't be loaded because another AssetBundle", log);
        }

        // With embedded bundles on, the test plugin's bundles from memory and from a stream are prefetched as well, and so
        // are those it loads on several threads at once.
        [Theory]
        [InlineData(false, "")]
        [InlineData(true, "")]
        [InlineData(true, "changed")]
        [InlineData(true, "mod removed")]
        [InlineData(true, "on threads")]
        public void ModBundlePrefetch_RecordsModBundles_ServesEachOnceNextLaunch_AndClosesTheRest(bool embedded, string between)
        {
            string modBundle = Plugins("probe-mod.bundle"), blobs = Cache("RiskOfFrames-bundles");
            WriteBundle(modBundle, "probe-mod", 100);
            Launch.SetConfig(game, "Prefetch Embedded Mod Bundles", embedded ? "true" : "false");
            // 16 threads loading 64 more each at the same moments
            int threaded = between == "on threads" ? 16 * 64 : 0;
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", "test.PatcherProbe.cfg"), "[Probe]\nEmbedded Bundle Threads = " + threaded / 64 + "\n");
            Launch.Run(game);
            Assert.Equal((embedded ? 3 : 1) + threaded, File.ReadAllLines(Cache("RiskOfFrames-modbundles.txt.new")).Length);
            Assert.Equal((embedded ? 2 : 0) + threaded, Directory.Exists(blobs) ? Directory.GetFiles(blobs).Length : 0);

            if (between == "changed") WriteBundle(modBundle, "probe-mod", 300);
            if (between == "mod removed") File.Delete(Plugins("PatcherProbe.dll"));
            string log = Launch.Run(game);
            int started = (between == "changed" ? 0 : 1) + (embedded ? 2 : 0) + threaded, used = between == "mod removed" ? 0 : started;
            Assert.Contains(Early + "Mod bundle prefetch: started opening " + started + " mod asset bundles in the background", log);
            Assert.Contains(Early + "Mod bundle prefetch: " + used + " of " + started + " prefetched mod bundles used (" + (started - used) + " unused, closed)", log);
            if (between != "mod removed")
                foreach (string opened in new[] { "probe-mod.bundle: probe-mod", "embedded: probe-embedded", "stream: probe-stream" })
                    Assert.Contains("Probe: opened " + opened, log);
            Assert.DoesNotContain("Probe: opened threaded: failed", log);
            // cached blobs not loaded this launch are deleted
            if (embedded) Assert.Equal(between == "mod removed" ? 0 : 2 + threaded, Directory.GetFiles(blobs).Length);
        }

        [Fact]
        public void CharacterFixerLoads_GatheredDuringAwake_AndAllLoadedAfter()
        {
            string log = Launch.Run(game);
            Assert.Matches(@"CharacterFixer: 2 rule sets and 5 display prefabs loaded in [\d.]+s", log);
            Assert.Contains("Probe: 5 of 5 display prefabs set", log);
        }
    }
}
