// The example host. BepInEx, Unity and the game can't be had here, so this does their part when the game starts:
// lays the mod out in a game folder, runs the preloader step (each patcher's Initialize), loads the plugins as the
// chainloader does, lets the stand-in game start up and finish loading, runs frames and quits.
// Usage: example <game folder> [frames]. Run again on the same folder, it is the next launch.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;

string game = Path.GetFullPath(args.Length > 0 ? args[0] : "game");
int frames = args.Length > 1 ? int.Parse(args[1]) : 120;
Paths.SetExecutablePath(Path.Combine(game, "Risk of Rain 2.exe"));
var log = BepInEx.Logging.Logger.CreateLogSource("BepInEx");

// A mod manager's install: only into a new game folder, so that what the user changed stays as it is.
if (!Directory.Exists(Paths.BepInExRootPath))
{
    string mods = Path.Combine(AppContext.BaseDirectory, "mods");
    Directory.CreateDirectory(Paths.PatcherPluginPath);
    Directory.CreateDirectory(Paths.PluginPath);
    File.Copy(Path.Combine(mods, "RiskOfFrames.Early.dll"), Path.Combine(Paths.PatcherPluginPath, "RiskOfFrames.Early.dll"));
    foreach (string dll in Directory.GetFiles(mods, "*.dll").Where(f => !f.EndsWith("RiskOfFrames.Early.dll")))
        File.Copy(dll, Path.Combine(Paths.PluginPath, Path.GetFileName(dll)));
}
foreach (string dir in new[] { Paths.PatcherPluginPath, Paths.PluginPath, Paths.ConfigPath, Paths.CachePath, Application.streamingAssetsPath })
    Directory.CreateDirectory(dir);
// The game's own startup bundles, as an install has them (a stand-in bundle file: "UnityFS", its name, its content).
string bundles = Path.Combine(Application.streamingAssetsPath, "aa", "StandaloneWindows64");
if (!Directory.Exists(bundles))
{
    Directory.CreateDirectory(bundles);
    foreach (string name in new[] { "ror2-base-common_assets_all", "ror2-base-ui_assets_all" })
        File.WriteAllText(Path.Combine(bundles, name + ".bundle"), "UnityFS\n" + name + "\n" + new string('x', 4096));
}
string bootConfig = Path.Combine(Application.dataPath, "boot.config");
if (!File.Exists(bootConfig)) File.WriteAllText(bootConfig, "gfx-enable-native-gfx-jobs=1\nwait-for-native-debugger=0\n");

// Preloader: each patcher's TargetDLLs is read and Initialize called; with no assembly to patch, Finish follows.
log.LogMessage("Preloader started");
var patchers = Directory.GetFiles(Paths.PatcherPluginPath, "*.dll", SearchOption.AllDirectories).Order()
    .SelectMany(dll => Assembly.LoadFrom(dll).GetExportedTypes())
    .Where(t => t.GetProperty("TargetDLLs", BindingFlags.Public | BindingFlags.Static) != null && t.GetMethod("Initialize", Type.EmptyTypes) != null)
    .ToList();
foreach (var patcher in patchers)
{
    var targets = (System.Collections.Generic.IEnumerable<string>)patcher.GetProperty("TargetDLLs").GetValue(null);
    log.LogInfo($"Loaded patcher {patcher.FullName} ({targets.Count()} target assemblies)");
    patcher.GetMethod("Initialize", Type.EmptyTypes).Invoke(null, null);
}
foreach (var patcher in patchers) patcher.GetMethod("Finish", Type.EmptyTypes)?.Invoke(null, null);

// Chainloader: every plugin assembly is loaded first, then each plugin class is put on a GameObject of its own.
log.LogMessage("Chainloader started");
var assemblies = Directory.GetFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).Order().Select(Assembly.LoadFrom).ToList();
foreach (var type in assemblies.SelectMany(a => a.GetTypes()).Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
{
    var info = type.GetCustomAttribute<BepInPlugin>();
    if (info == null) continue;
    log.LogInfo($"Loading [{info.Name} {info.Version}]");
    var host = new GameObject(info.GUID);
    UnityEngine.Object.DontDestroyOnLoad(host);
    host.AddComponent(type);
}
log.LogMessage("Chainloader startup complete");

// The game: starts up until loading has finished, then plays the frames asked for, then quits.
new GameObject("RoR2Application").AddComponent<RoR2.RoR2Application>();
for (int i = 0; i < 100000 && !RoR2.RoR2Application.loadFinished; i++) Engine.Frame();
log.LogInfo($"Game loaded after {Time.frameCount} frames");
for (int i = 0; i < frames; i++) Engine.Frame();
Engine.Quit();
log.LogMessage("Quit");
