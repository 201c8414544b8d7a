// Test helper plugin: as a mod does, opens the bundles next to it, two embedded in it (from memory, from a stream), as many more from
// memory on threads at once as its config asks, and its own Addressables bundles (aa/); logs the engine state the patcher's startup
// tweaks change, whether a late config save reaches the file, and the game's item display prefabs; holds the memory its config asks
// for during startup; after loading, loads the stages' scene bundles as the game does on demand.
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Scripting;

[BepInPlugin("test.PatcherProbe", "PatcherProbe", "1.0.0")]
public class PatcherProbe : BaseUnityPlugin
{
    private ConfigEntry<int> lateSave;
    private int framesLoaded;
    private static byte[] held;

    private void Awake()
    {
        LogState("startup");
        foreach (string file in Directory.GetFiles(Path.GetDirectoryName(Info.Location), "*.bundle").OrderBy(f => f))
            LogBundle(Path.GetFileName(file), AssetBundle.LoadFromFile(file));
        LogBundle("embedded", AssetBundle.LoadFromMemory(Encoding.ASCII.GetBytes("UnityFS\nprobe-embedded\n" + new string('x', 2000))));
        LogBundle("stream", AssetBundle.LoadFromStream(new MemoryStream(Encoding.ASCII.GetBytes("UnityFS\nprobe-stream\n" + new string('y', 2000)))));
        // as several mods at once, each on a thread of its own, 64 loads each, all threads loading at the same moment
        int threads = Config.Bind("Probe", "Embedded Bundle Threads", 0, "threads loading bundles from memory at once").Value;
        var barrier = new Barrier(threads);
        var loaders = Enumerable.Range(0, threads).Select(t => new Thread(() =>
        {
            for (int i = 0; i < 64; i++, barrier.SignalAndWait())
                LogBundle("threaded", AssetBundle.LoadFromMemory(Encoding.ASCII.GetBytes($"UnityFS\nprobe-threaded-{t}-{i}\n" + new string('z', 2000))));
        })).ToList();
        loaders.ForEach(loader => loader.Start());
        loaders.ForEach(loader => loader.Join());
        // its own Addressables bundles, outside StreamingAssets
        string own = Path.Combine(Path.GetDirectoryName(Info.Location), "aa");
        if (Directory.Exists(own))
            foreach (string file in Directory.GetFiles(own, "*.bundle")) LogBundle("aa/" + Path.GetFileName(file), Addressables.LoadBundle(file));
        lateSave = Config.Bind("Probe", "Late Save", 0, "written after startup");
        held = new byte[Config.Bind("Probe", "Held During Startup (MB)", 0, "memory held while the game starts up").Value << 20];
    }

    private void Update()
    {
        if (!RoR2Application.loadFinished || ++framesLoaded != 5) return;
        LogState("after startup");
        held = null;
        lateSave.Value = Time.frameCount;
        Logger.LogInfo("Probe: late save on disk: " + File.ReadAllText(Config.ConfigFilePath).Contains("Late Save = " + Time.frameCount));
        var rules = new[] { "RoR2/Base/Commando/idrsCommando.asset", "RoR2/Base/Huntress/idrsHuntress.asset" }
            .SelectMany(a => Addressables.LoadAssetAsync<ItemDisplayRuleSet>(a).WaitForCompletion().keyAssetRuleGroups)
            .SelectMany(g => g.displayRuleGroup.rules).Where(r => r.followerPrefabAddress.RuntimeKeyIsValid()).ToList();
        Logger.LogInfo($"Probe: {rules.Count(r => r.followerPrefab)} of {rules.Count} display prefabs set");
        // a stage's scene bundles load on demand once the game is up
        foreach (string file in Directory.GetFiles(Application.streamingAssetsPath, "*_scenes_all.bundle", SearchOption.AllDirectories))
            LogBundle(Path.GetFileName(file), Addressables.LoadBundle(file));
    }

    private void LogState(string when) => Logger.LogInfo($"Probe: {when}: GC {GarbageCollector.GCMode}, loading priority {Application.backgroundLoadingPriority}, " +
        $"stack traces {Application.GetStackTraceLogType(LogType.Log)}/{Application.GetStackTraceLogType(LogType.Warning)}");

    private void LogBundle(string source, AssetBundle bundle) => Logger.LogInfo($"Probe: opened {source}: {(bundle ? bundle.name : "failed")}");
}
