using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using BepInEx;
using HarmonyLib;
using HG.Reflection;
using RoR2.ConVar;

namespace RiskOfFrames
{
    /// <summary>
    /// Caches the startup attribute scan across runs.
    ///
    /// SearchableAttribute.ScanAllAssemblies walks every loaded assembly and registers each SearchableAttribute
    /// it finds. This replaces it with a pass that keys a cache on a hash of the loaded game and mod assemblies:
    ///  - an assembly with recorded targets in a matching cache has its attributes registered straight off
    ///    those records and is added to assemblyBlacklist, as the original scan does
    ///  - any other assembly goes through the original per-assembly scan while its targets are recorded.
    /// The console-variable scan (FixConVar.LoadAllConVars) is cached the same way by declaring type.
    /// A completed run rewrites the cache.
    /// </summary>
    internal sealed class StartupScanCache : Feature
    {
        private static StartupScanCache instance;

        private static readonly BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// Bumping this string changes both the hash input and the header line, so every existing
        /// cache file stops matching and a full rescan follows.
        /// </summary>
        private const string Version = "v1";

        private static Action<Assembly> scanAssembly;
        private static Action<SearchableAttribute, object> registerAttribute;
        private static HashSet<string> blacklist;
        private static string cachePath;
        private static string cacheKey;
        private static Dictionary<string, List<string>> cachedSearchables;
        private static Dictionary<string, List<string>> cachedConVarTypes;
        private static List<string> recording;

        private static readonly Dictionary<string, List<string>> newSearchables = new Dictionary<string, List<string>>();
        private static readonly Dictionary<string, List<string>> newConVarTypes = new Dictionary<string, List<string>>();
        private static long fingerprint = 17L;
        private static int registeredAttributes;

        public override string Name { get { return "Startup Scan Cache"; } }
        public override string Description { get { return "Remember what the startup attribute/console-variable scans found and reuse it while the modpack is unchanged (about a minute saved with big packs). Rescans automatically when any mod changes."; } }

        private static void Fingerprint(SearchableAttribute attribute, object target)
        {
            // Counts every registration, whether it came from a replayed record or a live scan, so
            // the logged total can be compared across cached and uncached runs.
            registeredAttributes++;
            string line = attribute.GetType().FullName + "@";
            var mi = target as MemberInfo;
            line += mi != null
                ? (mi.DeclaringType?.FullName + "." + mi.Name + "#" + mi.MetadataToken)
                : target?.ToString();
            // Rolling hash over registrations in order: two runs that register the same attributes
            // on the same targets in the same order log the same fingerprint.
            fingerprint = line.Aggregate(fingerprint * 31L, (hash, c) => hash * 31L + c);
        }

        public override void Install(Harmony harmony)
        {
            instance = this;
            cachePath = Path.Combine(Paths.CachePath, "RiskOfFrames-scancache.txt");
            MethodInfo scanAll = AccessTools.Method(typeof(SearchableAttribute), "ScanAllAssemblies");
            MethodInfo oneAssembly = AccessTools.Method(typeof(SearchableAttribute), "ScanAssembly");
            MethodInfo register = AccessTools.Method(typeof(SearchableAttribute), "RegisterAttribute");
            // The prefix and Replay add to this live set; a null here means the field was not
            // found or not a HashSet<string>, and the feature turns itself off.
            blacklist = AccessTools.Field(typeof(SearchableAttribute), "assemblyBlacklist")?.GetValue(null) as HashSet<string>;
            if (scanAll == null || oneAssembly == null || register == null || blacklist == null)
            {
                Disable("SearchableAttribute layout changed");
                return;
            }
            scanAssembly = AccessTools.MethodDelegate<Action<Assembly>>(oneAssembly, null, true);
            registerAttribute = AccessTools.MethodDelegate<Action<SearchableAttribute, object>>(register, null, true);
            // The prefix returns false, so the original ScanAllAssemblies never runs while the
            // feature is enabled.
            harmony.Patch(scanAll, prefix: new HarmonyMethod(typeof(StartupScanCache), nameof(ScanAllPrefix)));
            // Postfix on the single registration point, so both live scans and replays are
            // recorded and fingerprinted.
            harmony.Patch(register, postfix: new HarmonyMethod(typeof(StartupScanCache), nameof(RegisterPostfix)));
            ConVarScan.Install(harmony);
        }

        private static string ComputeKey()
        {
            var lines = new List<string>();
            string gamePath = Path.GetFullPath(Paths.GameRootPath);
            string bepinexPath = Path.GetFullPath(Paths.BepInExRootPath);
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                // Dynamic assemblies have no file to identify them and are left out of the key.
                if (assembly.IsDynamic) continue;
                try
                {
                    string location = assembly.Location;
                    if (string.IsNullOrEmpty(location)) continue;
                    location = Path.GetFullPath(location);
                    // Only assemblies loaded from under the game or BepInEx folders count, so
                    // unrelated runtime or system assemblies do not invalidate the cache.
                    if (!location.StartsWith(gamePath, StringComparison.OrdinalIgnoreCase)
                        && !location.StartsWith(bepinexPath, StringComparison.OrdinalIgnoreCase)) continue;
                    string name = assembly.GetName().Name;
                    // These assemblies are excluded so that updating them alone does not force a
                    // rescan.
                    if (name == "RiskOfFrames" || name == "RiskOfFrames.Early" || name == "PerfProbe"
                        || name == "StartupProbe" || name == "StartupProbe.Patcher") continue;
                    // ModuleVersionId changes on every rebuild, so a mod recompiled without a
                    // version bump still yields a new key.
                    lines.Add(assembly.FullName + "|" + assembly.ManifestModule.ModuleVersionId);
                }
                catch { }
            }
            // GetAssemblies order varies between runs; sorting keeps the key stable for the same
            // set.
            lines.Sort(StringComparer.Ordinal);
            using (SHA1 sha = SHA1.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Version + "\n" + string.Join("\n", lines)));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        private static void LoadCache()
        {
            // Both the attribute prefix and the console-variable prefix call this; the key is
            // computed and the file read only once per run.
            if (cacheKey != null) return;
            cacheKey = ComputeKey();
            cachedSearchables = null;
            cachedConVarTypes = null;
            try
            {
                if (!File.Exists(cachePath)) return;
                string[] lines = File.ReadAllLines(cachePath);
                // A header mismatch leaves both cached maps null, which every caller treats as
                // "scan everything".
                if (lines.Length == 0 || lines[0] != Version + " " + cacheKey) return;
                var searchables = new Dictionary<string, List<string>>();
                var convars = new Dictionary<string, List<string>>();
                List<string> recs = null;
                for (int i = 1; i < lines.Length; i++)
                {
                    string line = lines[i];
                    if (line.StartsWith("S|"))
                    {
                        recs = new List<string>();
                        searchables[line.Substring(2)] = recs;
                    }
                    else if (line.StartsWith("C|"))
                    {
                        recs = new List<string>();
                        convars[line.Substring(2)] = recs;
                    }
                    else if (recs != null && line.Length > 0)
                    {
                        recs.Add(line);
                    }
                }
                cachedSearchables = searchables;
                cachedConVarTypes = convars;
            }
            catch (Exception e)
            {
                // On a read or parse error the maps stay null and startup falls back to full
                // scans.
                Plugin.Log.LogWarning("scan cache unreadable, rescanning: " + e.Message);
            }
        }

        private static void SaveCache()
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(Version).Append(' ').Append(cacheKey).Append('\n');
                foreach (var pair in newSearchables)
                {
                    sb.Append("S|").Append(pair.Key).Append('\n');
                    foreach (string rec in pair.Value) sb.Append(rec).Append('\n');
                }
                foreach (var pair in newConVarTypes)
                {
                    sb.Append("C|").Append(pair.Key).Append('\n');
                    foreach (string rec in pair.Value) sb.Append(rec).Append('\n');
                }
                Directory.CreateDirectory(Path.GetDirectoryName(cachePath));
                // The file is rewritten whole with only this run's entries, so assemblies no
                // longer loaded drop out.
                File.WriteAllText(cachePath, sb.ToString());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("could not write scan cache: " + e.Message);
            }
        }

        /// <summary>
        /// True only after both scans have contributed entries; until then saving would write a
        /// cache missing one of the sections.
        /// </summary>
        private static bool CacheComplete => newSearchables.Count > 0 && newConVarTypes.Count > 0;

        private static bool ScanAllPrefix()
        {
            if (instance == null || !instance.Enabled) return true;
            var stopwatch = Stopwatch.StartNew();
            LoadCache();
            int loaded = 0, scanned = 0, recordedCount = 0;
            // Reset so the logged count and fingerprint cover only this pass.
            registeredAttributes = 0; fingerprint = 17L;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    List<string> recs;
                    if (!assembly.IsDynamic && cachedSearchables != null
                        && cachedSearchables.TryGetValue(assembly.FullName, out recs) && Replay(assembly, recs, ref recordedCount))
                    {
                        newSearchables[assembly.FullName] = recs;
                        loaded++;
                        continue;
                    }
                    // A fresh list per assembly; RegisterPostfix appends to it while scanAssembly
                    // runs.
                    recording = new List<string>();
                    try { scanAssembly(assembly); }
                    finally
                    {
                        // Saved in finally so even a scan that throws keeps what it registered
                        // before failing.
                        if (!assembly.IsDynamic) newSearchables[assembly.FullName] = recording;
                        recordedCount += recording.Count;
                        recording = null;
                    }
                    scanned++;
                }
                catch (Exception e)
                {
                    // A failing assembly does not stop the rest.
                    ReportScanFailure(assembly, e);
                }
            }
            Plugin.Log.LogInfo(string.Format("{0}: attribute scan {1:0.00}s ({2} assemblies from cache, {3} scanned, {4} attributes registered, fingerprint {5:X})",
                instance.Name, stopwatch.Elapsed.TotalSeconds, loaded, scanned, registeredAttributes, fingerprint));
            // Skips the write when everything came from cache, unless there was no valid cached
            // console-variable section to keep.
            if (CacheComplete && (scanned > 0 || cachedConVarTypes == null)) SaveCache();
            return false;
        }

        // Same message format as the original pass, for a failed scan or a failed replayed
        // registration alike.
        private static void ReportScanFailure(Assembly assembly, Exception e)
        {
            Console.WriteLine(string.Format("{0} failed for '{1}':  {2}", "ScanAllAssemblies", assembly.FullName, e));
        }

        private static void RegisterPostfix(SearchableAttribute attribute, object target)
        {
            if (instance != null && instance.Enabled) Fingerprint(attribute, target);
            if (recording == null) return;
            string rec = Encode(target);
            // Adjacent duplicates are collapsed, since several attributes on one target register
            // it repeatedly and Replay reads all its attributes at once.
            if (rec != null && (recording.Count == 0 || recording[recording.Count - 1] != rec)) recording.Add(rec);
        }

        /// <summary>Record for a scanned target: a type's metadata token, or a member's reflected-type token, its own token and its module's assembly.</summary>
        private static string Encode(object target)
        {
            if (target is Type t) return "T|" + t.MetadataToken;
            // Records the reflected-type token so Replay can look the member up on that type; the
            // declaring assembly guards against inherited members from other assemblies.
            if (target is MemberInfo mi && mi.ReflectedType != null) return "M|" + mi.ReflectedType.MetadataToken + "|" + mi.MetadataToken + "|" + mi.Module.Assembly.FullName;
            return null;
        }

        /// <summary>
        /// Registers [SearchableAttribute] attributes straight off a recorded scan result, with the same
        /// assemblyBlacklist semantics as the original pass. Returns false (leaving the assembly unblacklisted,
        /// so the original method scans it) on anything unexpected.
        /// </summary>
        private static bool Replay(Assembly asm, List<string> recs, ref int registered)
        {
            // Already blacklisted assemblies count as done, matching the original which skips
            // them.
            if (blacklist.Contains(asm.FullName)) return true;
            Module module = asm.ManifestModule;
            var targets = new List<object>(recs.Count);
            var memberCache = new Dictionary<Type, MemberInfo[]>();
            try
            {
                foreach (string rec in recs)
                {
                    string[] parts = rec.Split('|');
                    if (parts[0] == "T")
                    {
                        // Tokens resolve against this assembly's manifest module; a stale token
                        // throws and the catch turns that into a rescan.
                        targets.Add(module.ResolveType(int.Parse(parts[1])));
                        continue;
                    }
                    Type declaring = module.ResolveType(int.Parse(parts[1]));
                    int token = int.Parse(parts[2]);
                    if (!memberCache.TryGetValue(declaring, out MemberInfo[] members))
                    {
                        // Members are fetched once per type because many records usually share a
                        // declaring type.
                        members = declaring.GetMembers(MemberFlags);
                        memberCache[declaring] = members;
                    }
                    MemberInfo match = members.FirstOrDefault(x => x.MetadataToken == token && x.Module.Assembly.FullName == parts[3]);
                    // Nothing is registered unless every record resolves, so a failed replay never
                    // leaves an assembly half registered.
                    if (match == null) return false;
                    targets.Add(match);
                }
            }
            catch { return false; }
            // Blacklisting happens only after full resolution, so a live rescan of this assembly
            // is still possible on false.
            blacklist.Add(asm.FullName);
            foreach (object target in targets)
            {
                object[] attributes;
                try { attributes = target is Type type ? type.GetCustomAttributes(false) : ((MemberInfo)target).GetCustomAttributes(false); }
                catch { continue; }
                foreach (object attribute in attributes)
                {
                    // Only SearchableAttribute instances are registered; other attributes on the
                    // same target are skipped.
                    if (!(attribute is SearchableAttribute searchable)) continue;
                    try { registerAttribute(searchable, target); registered++; }
                    catch (Exception e) { ReportScanFailure(asm, e); }
                }
            }
            return true;
        }

        /// <summary>
        /// Replaces the console-variable scan of RoR2BepInExPack (FixConVar.LoadAllConVars). Types declaring
        /// BaseConVar fields or [ConVarProvider] methods are found per opted-in assembly, or resolved from the
        /// cache by metadata token, and their console variables are registered through
        /// Console.RegisterConVarInternal as the original does.
        /// </summary>
        private static class ConVarScan
        {
            private static FieldInfo allConVarsField, archiveConVarsField, volumeMasterField;
            private static MethodInfo registerConVar;

            public static void Install(Harmony harmony)
            {
                Type fixConVar = AccessTools.TypeByName("RoR2BepInExPack.VanillaFixes.FixConVar");
                MethodInfo loadAll = fixConVar == null ? null : AccessTools.Method(fixConVar, "LoadAllConVars");
                allConVarsField = AccessTools.Field(typeof(RoR2.Console), "allConVars");
                archiveConVarsField = AccessTools.Field(typeof(RoR2.Console), "archiveConVars");
                registerConVar = AccessTools.Method(typeof(RoR2.Console), "RegisterConVarInternal");
                volumeMasterField = AccessTools.Field(typeof(RoR2.AudioManager), "cvVolumeMaster");
                if (loadAll == null || allConVarsField == null || archiveConVarsField == null || registerConVar == null || volumeMasterField == null)
                {
                    Plugin.Log.LogInfo("Startup Scan Cache: console-variable scan not cached (RoR2BepInExPack layout differs)");
                    // A placeholder entry lets CacheComplete become true so the attribute cache is
                    // still saved when this scan cannot be cached.
                    newConVarTypes["-"] = new List<string>();
                    return;
                }
                harmony.Patch(loadAll, prefix: new HarmonyMethod(typeof(ConVarScan), nameof(LoadAllConVarsPrefix)));
            }

            private static bool IsMonoFriendlyType(Type type)
            {
                // Types holding delegate pointer fields are recognised by the field type's name.
                if (type.GetFields(~BindingFlags.Default).Any(fi => fi.FieldType.Name == "MonoFNPtrFakeClass"))
                {
                    Plugin.Log.LogDebug($"Not scanning {type} for ConVars due to it containing delegate pointer field(s)");
                    return false;
                }
                return true;
            }

            private static bool Declares(Type type)
            {
                try
                {
                    foreach (FieldInfo fi in type.GetFields(MemberFlags))
                        if (fi.FieldType.IsSubclassOf(typeof(BaseConVar))) return true;
                    foreach (MethodInfo m in type.GetMethods(MemberFlags))
                        if (m.GetCustomAttribute<RoR2.ConVarProviderAttribute>() != null) return true;
                    return false;
                }
                catch { return true; }
            }

            private static bool LoadAllConVarsPrefix()
            {
                if (instance == null || !instance.Enabled) return true;
                var stopwatch = Stopwatch.StartNew();
                LoadCache();
                RoR2.Console con = RoR2.Console.instance;
                // Fresh case-insensitive collections replace any earlier contents before
                // re-registering everything.
                allConVarsField.SetValue(con, new Dictionary<string, BaseConVar>(StringComparer.InvariantCultureIgnoreCase));
                archiveConVarsField.SetValue(con, new List<BaseConVar>());
                var all = (Dictionary<string, BaseConVar>)allConVarsField.GetValue(con);
                var register = (Action<BaseConVar>)Delegate.CreateDelegate(typeof(Action<BaseConVar>), con, registerConVar);
                var cached = new List<Type>();
                int loaded = 0, scanned = 0;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    try
                    {
                        // Only assemblies carrying SearchableAttribute.OptInAttribute are
                        // considered.
                        if (assembly.GetCustomAttribute<SearchableAttribute.OptInAttribute>() == null) continue;
                        if (!assembly.IsDynamic && cachedConVarTypes != null && cachedConVarTypes.TryGetValue(assembly.FullName, out List<string> tokens)
                            && TryResolve(assembly, tokens, out List<Type> types))
                        {
                            cached.AddRange(types);
                            newConVarTypes[assembly.FullName] = tokens;
                            loaded++;
                            continue;
                        }
                        List<Type> declaring = assembly.GetTypes()
                            .Where(IsMonoFriendlyType)
                            .Where(Declares)
                            .ToList();
                        cached.AddRange(declaring);
                        // Type tokens are stored as decimal strings and read back by TryResolve.
                        if (!assembly.IsDynamic) newConVarTypes[assembly.FullName] = declaring.Select(t => t.MetadataToken.ToString()).ToList();
                        scanned++;
                    }
                    catch (Exception e) { Plugin.Log.LogDebug(e); }
                }

                foreach (Type type in cached)
                {
                    try
                    {
                        foreach (FieldInfo fi in type.GetFields(MemberFlags))
                        {
                            try
                            {
                                if (!fi.FieldType.IsSubclassOf(typeof(BaseConVar))) continue;
                                // Instance fields cannot be registered; compiler-generated types
                                // are exempt from the error.
                                if (fi.IsStatic) register((BaseConVar)fi.GetValue(null));
                                else if (type.GetCustomAttribute<CompilerGeneratedAttribute>() == null)
                                    UnityEngine.Debug.LogError($"ConVar defined as {type.Name}.{fi.Name} could not be registered. ConVars must be static fields.");
                            }
                            catch (Exception e) { Plugin.Log.LogDebug(e); }
                        }
                        foreach (MethodInfo methodInfo in type.GetMethods(MemberFlags))
                        {
                            try
                            {
                                if (methodInfo.GetCustomAttribute<RoR2.ConVarProviderAttribute>() == null) continue;
                                if (methodInfo.ReturnType != typeof(IEnumerable<BaseConVar>) || methodInfo.GetParameters().Length != 0)
                                {
                                    UnityEngine.Debug.LogError($"ConVar provider {type.Name}.{methodInfo.Name} does not match the signature \"static IEnumerable<ConVar.BaseConVar>()\".");
                                    continue;
                                }
                                if (!methodInfo.IsStatic)
                                {
                                    UnityEngine.Debug.LogError($"ConVar provider {type.Name}.{methodInfo.Name} could not be invoked. Methods marked with the ConVarProvider attribute must be static.");
                                    continue;
                                }
                                foreach (BaseConVar baseConVar in (IEnumerable<BaseConVar>)methodInfo.Invoke(null, Array.Empty<object>())) register(baseConVar);
                            }
                            catch (Exception e) { Plugin.Log.LogDebug(e); }
                        }
                    }
                    catch (Exception e) { Plugin.Log.LogDebug(e); }
                }

                // Re-cache volume_master's fallback string from its current value.
                if (volumeMasterField.GetValue(null) is BaseConVar volumeMaster)
                    AccessTools.Field(volumeMaster.GetType(), "fallbackString")?.SetValue(volumeMaster, volumeMaster.GetString());

                foreach (BaseConVar baseConVar in all.Values)
                {
                    try
                    {
                        // Engine variables take their current value as default; all others are
                        // reset to their declared default.
                        if (baseConVar.flags.HasFlag(RoR2.ConVarFlags.Engine)) baseConVar.defaultValue = baseConVar.GetString();
                        else if (baseConVar.defaultValue != null) baseConVar.AttemptSetString(baseConVar.defaultValue);
                    }
                    catch (Exception e) { Plugin.Log.LogError(e); }
                }
                Plugin.Log.LogInfo(string.Format("Startup Scan Cache: console-variable scan {0:0.00}s ({1} assemblies from cache, {2} scanned, {3} console variables)",
                    stopwatch.Elapsed.TotalSeconds, loaded, scanned, all.Count));
                // Written only when something was freshly scanned; an all-cached run leaves the
                // file as it is.
                if (CacheComplete && scanned > 0) SaveCache();
                return false;
            }

            private static bool TryResolve(Assembly asm, List<string> tokens, out List<Type> types)
            {
                types = new List<Type>(tokens.Count);
                try
                {
                    // Any unresolvable token throws and makes the whole assembly rescan.
                    foreach (string token in tokens) types.Add(asm.ManifestModule.ResolveType(int.Parse(token)));
                    return true;
                }
                catch { return false; }
            }
        }
    }
}
