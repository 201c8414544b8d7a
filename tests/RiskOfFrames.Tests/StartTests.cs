/*
 * These tests check the plugin's startup. StartTests reads the BepInEx log written when the
 * fixture started the plugin in this process, matches one status line per feature, and flips one
 * toggle to see Enabled follow at once. LaunchTests runs three launches on a new game folder. The
 * first must write the config defaults. The second must obey a changed setting. The third follows
 * removal of the early patcher and must report the patcher-dependent features as not applicable.
 */
using System.IO;
using System.Linq;
using BepInEx;
using RiskOfFrames;
using Xunit;

namespace RiskOfFrames.Tests
{
    [Collection("game")]
    public sealed class StartTests
    {
        [Fact]
        public void AwakeInstallsAndLogsEveryFeature_AndAToggleSwitchesItAtOnce()
        {
            string log = File.ReadAllText(Path.Combine(Paths.BepInExRootPath, "LogOutput.log"));
            // The feature count is fixed at 31, so adding or removing a feature means changing
            // this number.
            Assert.Equal(31, Plugin.Features.Count);
            foreach (var f in Plugin.Features)
                Assert.Contains($"{f.Name}: {(f.Available ? (f.Toggle.Value ? "on" : "off") : "not applicable (" + f.UnavailableReason + ")")}", log);
            Assert.Contains("Native helpers: rof_native.dll not found", log);

            var feature = GameFixture.Feature("Merge Duplicate Sounds");
            Assert.True(feature.Enabled);
            // No frame runs between the toggle and the check, so Enabled must change synchronously
            // with the config value.
            feature.Toggle.Value = false;
            Assert.False(feature.Enabled);
            feature.Toggle.Value = true;
            Assert.True(feature.Enabled);
        }
    }

    /// <summary>
    /// This class sits outside the "game" collection, so xUnit may run it in parallel with those
    /// tests. It works only in its own new folder.
    /// </summary>
    public sealed class LaunchTests
    {
        [Fact]
        public void FirstLaunchWritesTheConfig_AndTheNextLaunchFollowsItAndThePatchersPresence()
        {
            string game = Launch.NewGameFolder();
            string first = Launch.Run(game);
            Assert.Contains("Native helpers: rof_native.dll not found", first);
            Assert.Contains("Batch Damage Numbers: on", first);
            Assert.Contains("Graphics Jobs (Next Launch): off", first);
            Assert.Contains("Garbage collection paused for startup", first);
            string config = File.ReadAllText(Launch.Config(game));
            // The text is cut from the [Features] header up to the next line that starts a
            // section. With no later section it runs to the end, so the toggle checks cannot match
            // keys from other sections.
            string features = config.Substring(config.IndexOf("[Features]"));
            features = features.Substring(0, features.IndexOf("\n[") < 0 ? features.Length : features.IndexOf("\n["));
            foreach (string toggle in new[] { "Batch Damage Numbers = true", "Pause Garbage Collection During Startup = true", "Graphics Jobs (Next Launch) = false", "Prefetch Game Asset Bundles v2 = false" })
                Assert.Contains(toggle, features);
            // These two defaults are searched in the whole config, not only in the Features
            // section.
            Assert.Contains("Startup Memory Limit (MB) = 5120", config);
            Assert.Contains("Draw Every N Frames = 6", config);

            // The key is changed after the first launch, because that launch is what writes the
            // config file.
            Launch.SetConfig(game, "Pause Garbage Collection During Startup", "false");
            string second = Launch.Run(game);
            Assert.DoesNotContain("Garbage collection paused for startup", second);
            Assert.Contains("Pause Garbage Collection During Startup: off", second);

            File.Delete(Path.Combine(game, "BepInEx", "patchers", "RiskOfFrames.Early.dll"));
            string third = Launch.Run(game);
            // Exactly nine features must depend on the early patcher; each of them prints this
            // reason once.
            Assert.Equal(9, third.Split('\n').Count(l => l.Contains(": not applicable (RiskOfFrames.Early patcher not installed)")));
            Directory.Delete(game, true);
        }
    }
}
