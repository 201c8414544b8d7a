using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using HarmonyLib;
using UnityEngine.Rendering.PostProcessing;

namespace RiskOfFrames;

/// RuntimeUtilities.GetAllAssemblyTypes collects the full type list of every
/// assembly in the process. On a heavily modded client that is a very large
/// number of types.
///
/// Only assemblies that reference the post-processing library itself can
/// define a PostProcessEffectSettings-derived class. A mod whose effects
/// derive from a vanilla base like ColorGrading is caught too, because it has
/// to reference the library to reach the type. That set is stable across runs,
/// so the effect class names it yields are cached in BepInEx/cache and
/// re-resolved directly on later startups. MMHook assemblies and assemblies
/// that don't reference the library are never scanned.
/// Editing the mod set changes the key and triggers a re-list.
/// The ReloadBaseTypes postfix logs the effect type names after the game's
/// own loop and saves a freshly listed result to the cache.
internal sealed class FastPostProcessingInit : Feature
{
    // pp1: candidate set = assemblies referencing the library (full names +
    // module version ids).
    private const string CacheVersion = "pp1";
    private static FastPostProcessingInit? instance;
    private static string? cachePath;
    private static string? pendingKey;

    public override string Name => "Fast Post-Processing Init";

    public override string Description =>
        "When post-processing starts up, only look for effect classes in " +
        "assemblies that can contain them, and remember the result while " +
        "those mods are unchanged, instead of listing every type of every " +
        "mod (~1 minute with large packs). Same effects found.";

    public override void Install(Harmony harmony)
    {
        instance = this;
        cachePath = Path.Combine(BepInEx.Paths.CachePath, "RiskOfFrames-ppcache.txt");

        var method = AccessTools.Method(
            typeof(RuntimeUtilities), "GetAllAssemblyTypes");
        if (method == null)
        {
            Disable("post-processing library layout changed");
            return;
        }
        harmony.Patch(method,
            prefix: new HarmonyMethod(typeof(FastPostProcessingInit), nameof(Prefix)));

        var reload = AccessTools.Method(
            typeof(PostProcessManager), "ReloadBaseTypes");
        harmony.Patch(reload,
            postfix: new HarmonyMethod(typeof(FastPostProcessingInit), nameof(ReloadPostfix)));
    }

    private static void ReloadPostfix(PostProcessManager __instance)
    {
        // Sorted by ordinal name so the log line is the same across runs regardless of dictionary
        // order.
        var names = string.Join(", ", __instance.settingsTypes.Keys
            .Select(t => t.FullName)
            .OrderBy(n => n, StringComparer.Ordinal));
        Plugin.Log.LogInfo($"Post-processing effect types ({__instance.settingsTypes.Count}): {names}");
        // Only set when the types were freshly listed; a cache hit leaves it null, so the cache is
        // never rewritten with what it just supplied.
        if (pendingKey != null)
        {
            SaveCache(pendingKey, __instance.settingsTypes.Keys);
            pendingKey = null;
        }
    }

    /// Assemblies that can possibly define an effect class: the library
    /// itself, and anything referencing it. Dynamic and MMHook assemblies
    /// aren't scanned.
    private static List<Assembly> Candidates(out string key)
    {
        var library = typeof(PostProcessEffectSettings).Assembly.GetName().Name;
        var candidates = new List<Assembly>();
        var ids = new List<string>();
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                if (assembly.IsDynamic) continue;
                var assemblyName = assembly.GetName().Name;
                if (assemblyName.StartsWith("MMHOOK_", StringComparison.Ordinal) ||
                    assemblyName.StartsWith("MMHOOK.", StringComparison.Ordinal))
                    continue;
                // The library's own assembly has no reference to itself, so it is let in by name.
                if (assemblyName != library &&
                    !assembly.GetReferencedAssemblies().Any(r => r.Name == library))
                    continue;
                candidates.Add(assembly);
                // The module version id changes whenever an assembly is rebuilt, so an updated mod
                // with the same version string still changes the key.
                ids.Add(assembly.FullName + "|" +
                    assembly.ManifestModule.ModuleVersionId);
            }
            catch { /* ignore the assembly */ }
        }
        // Sorted so load order does not change the key.
        ids.Sort(StringComparer.Ordinal);
        using var sha = SHA1.Create();
        var digest = sha.ComputeHash(Encoding.UTF8.GetBytes(CacheVersion + "\n" + string.Join("\n", ids)));
        key = BitConverter.ToString(digest).Replace("-", "");
        return candidates;
    }

    private static List<Type>? LoadCache(string key, List<Assembly> candidates)
    {
        try
        {
            if (!File.Exists(cachePath)) return null;
            var lines = File.ReadAllLines(cachePath);
            // An empty file, a different format tag or a different candidate key all fall back to
            // a full listing.
            if (lines.Length == 0 || lines[0] != CacheVersion + " " + key) return null;
            var byName = new Dictionary<string, Assembly>();
            foreach (var assembly in candidates)
                byName[assembly.GetName().Name] = assembly;
            var types = new List<Type>();
            for (int i = 1; i < lines.Length; i++)
            {
                var tab = lines[i].IndexOf('|');
                // Lines without a separator, or with one in the first position, are skipped rather
                // than failing the cache.
                if (tab <= 0) continue;
                // Any cached type whose assembly or name no longer resolves rejects the whole
                // cache, so a partial effect list is never returned.
                if (!byName.TryGetValue(lines[i].Substring(0, tab), out var assembly)) return null;
                var type = assembly.GetType(lines[i].Substring(tab + 1), throwOnError: false);
                if (type == null) return null;
                types.Add(type);
            }
            return types;
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"post-processing cache unreadable, listing types: {e.Message}");
            return null;
        }
    }

    private static void SaveCache(string key, IEnumerable<Type> effectTypes)
    {
        try
        {
            var sb = new StringBuilder();
            sb.Append(CacheVersion).Append(' ').Append(key).Append('\n');
            foreach (var type in effectTypes)
                sb.Append(type.Assembly.GetName().Name).Append('|').Append(type.FullName).Append('\n');
            // Creates the cache folder on first run; the write fails softly and only costs a
            // re-list next time.
            Directory.CreateDirectory(Path.GetDirectoryName(cachePath!)!);
            File.WriteAllText(cachePath!, sb.ToString());
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning($"could not write post-processing cache: {e.Message}");
        }
    }

    private static bool Prefix(ref IEnumerable<Type> __result)
    {
        if (instance == null || !instance.Enabled) return true;
        var watch = Stopwatch.StartNew();
        var candidates = Candidates(out var key);
        var cached = LoadCache(key, candidates);
        if (cached != null)
        {
            __result = cached;
            Plugin.Log.LogInfo(
                $"{instance.Name}: {cached.Count} effect classes from cache " +
                $"({candidates.Count} assemblies unchanged) in {watch.Elapsed.TotalSeconds:F2}s");
            return false;
        }
        var types = new List<Type>();
        foreach (var assembly in candidates)
        {
            try
            {
                // Returns every type of each candidate assembly, not just effect classes; the
                // game's own loop does the filtering.
                types.AddRange(assembly.GetTypes());
            }
            catch (ReflectionTypeLoadException e)
            {
                // Types that failed to load come back as null entries and are dropped; the rest of
                // the assembly still counts.
                types.AddRange(e.Types.Where(t => t != null));
            }
            catch { /* ignore the assembly */ }
        }
        __result = types;
        // The listing is cached only after ReloadBaseTypes has filtered it down to effect types,
        // in the postfix.
        pendingKey = key;
        Plugin.Log.LogInfo(
            $"{instance.Name}: listed {types.Count} types from {candidates.Count} assemblies " +
            $"({string.Join(", ", candidates.Select(a => a.GetName().Name))}) in {watch.Elapsed.TotalSeconds:F2}s");
        return false;
    }
}
