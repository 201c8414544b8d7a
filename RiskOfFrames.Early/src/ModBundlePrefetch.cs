using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography;
using HarmonyLib;
using BepInEx;
using UnityEngine;

namespace RiskOfFrames.Early
{
    // Opens the mod asset bundles recorded on the previous launch in the background while
    // mods are initialising. A mod's own LoadFromFile for the same path then gets the
    // already open bundle back instead of opening it again.
    //
    // Only plain AssetBundle.LoadFromFile calls (crc 0, offset 0) are handled. Anything with
    // a crc or a non-zero offset goes to the original method untouched.
    internal static class ModBundlePrefetch
    {
        /// <summary>
        /// Off leaves every bundle load to the original methods; Start still patches them, but Init
        /// and Start are called from elsewhere and their gating is decided there.
        /// </summary>
        internal static bool Enabled = true;
        /// <summary>
        /// When false, LoadFromMemory and LoadFromStream are not patched and recorded "mem:"
        /// entries are skipped rather than prefetched.
        /// </summary>
        internal static bool Embedded = false;

        static string listPath;
        static string newListPath;
        static string pluginsPath;
        static string memDir;

        // Prefix for bundles keyed by hash rather than path; no real path begins with it.
        const string MemPrefix = "mem:";

        // Bundle key -> AssetBundleCreateRequest already running.
        static readonly Dictionary<string, AssetBundleCreateRequest> prefetched =
            new Dictionary<string, AssetBundleCreateRequest>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys already appended to the new list this launch, so a bundle loaded twice is written
        /// once; Finish also uses it to decide which cached blobs to keep.
        /// </summary>
        static readonly HashSet<string> recorded =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Held for every use of the two tables, the counters and the new list, since bundles may
        // load on several threads at once.
        static readonly object gate = new object();

        /// <summary>
        /// Cleared by Finish, after which nothing more is recorded and Finish itself does nothing
        /// on a second call.
        /// </summary>
        static bool recording = true;

        // Set by the memory prefixes, consumed by the postfix on the same thread. The bytes
        // are written out in the postfix, once a bundle has actually loaded from them.
        [ThreadStatic] static byte[] pendingBytes;
        /// <summary>
        /// Per thread because LoadFromMemory may run on several threads at once; a pair set on one
        /// thread must not be taken by another thread's postfix.
        /// </summary>
        [ThreadStatic] static string pendingKey;

        static int served;
        static int started;

        public static void Init()
        {
            pluginsPath = Path.GetFullPath(Paths.PluginPath);
            listPath = Path.Combine(Paths.CachePath, "RiskOfFrames-modbundles.txt");
            newListPath = listPath + ".new";
            memDir = Path.Combine(Paths.CachePath, "RiskOfFrames-bundles");

            // The previous launch's recording becomes the list prefetched by this one.
            if (File.Exists(newListPath))
            {
                // Copy then delete rather than move, so an existing list is overwritten; if the
                // copy throws, the old list stays and the recording is kept for another try.
                File.Copy(newListPath, listPath, true);
                File.Delete(newListPath);
            }
        }

        // Length and last write time. A bundle that changed since the last launch must not be
        // served even though it still exists by the same name.
        static string Stamp(string path)
        {
            var info = new FileInfo(path);
            // For example, a 2048-byte file gives "2048|" followed by its UTC tick count; this
            // must match the text written by Record exactly.
            return info.Length + "|" + info.LastWriteTimeUtc.Ticks;
        }

        public static void Start()
        {
            try
            {
                var harmony = new Harmony("renrovan.RiskOfFrames.Early.ModBundles");
                var bundleType = typeof(AssetBundle);

                // The three LoadFromFile overloads, each patched with a prefix and postfix
                // matching its parameters.
                foreach (var types in new[]
                {
                    new[] { typeof(string) },
                    new[] { typeof(string), typeof(uint) },
                    new[] { typeof(string), typeof(uint), typeof(ulong) },
                })
                {
                    int n = types.Length;
                    harmony.Patch(
                        AccessTools.Method(bundleType, "LoadFromFile", types),
                        prefix: new HarmonyMethod(typeof(ModBundlePrefetch), n == 1 ? "Prefix1" : n == 2 ? "Prefix2" : "Prefix3"),
                        postfix: new HarmonyMethod(typeof(ModBundlePrefetch), n == 1 ? "Postfix1" : n == 2 ? "Postfix2" : "Postfix3"));
                }

                // Embedded bundles arrive as a byte[] or a stream; every static LoadFromMemory
                // and LoadFromStream overload returning a bundle is patched.
                foreach (var m in Embedded ? AccessTools.GetDeclaredMethods(bundleType) : new List<MethodInfo>())
                {
                    // Instance methods and overloads returning something else (such as the Async
                    // variants) are left alone.
                    if (!m.IsStatic || m.ReturnType != bundleType) continue;
                    var ps = m.GetParameters();
                    if (ps.Length == 0) continue;
                    if (m.Name == "LoadFromMemory" && ps[0].ParameterType == typeof(byte[]))
                        harmony.Patch(m, prefix: new HarmonyMethod(typeof(ModBundlePrefetch), nameof(MemoryPrefix)), postfix: new HarmonyMethod(typeof(ModBundlePrefetch), nameof(MemoryPostfix)));
                    else if (m.Name == "LoadFromStream" && ps[0].ParameterType == typeof(Stream))
                        harmony.Patch(m, prefix: new HarmonyMethod(typeof(ModBundlePrefetch), nameof(StreamPrefix)), postfix: new HarmonyMethod(typeof(ModBundlePrefetch), nameof(MemoryPostfix)));
                }

                if (!File.Exists(listPath)) return;
                foreach (var line in File.ReadAllLines(listPath))
                {
                    int i = line.IndexOf('|');
                    // Zero or negative means no separator or an empty key, so the line cannot name
                    // a bundle.
                    if (i <= 0) continue;
                    string file = line.Substring(0, i);
                    // A duplicate line in the list would otherwise start a second async load of
                    // the same bundle.
                    if (prefetched.ContainsKey(file)) continue;

                    if (file.StartsWith(MemPrefix, StringComparison.Ordinal))
                    {
                        // No path to stamp; the cached blob's length is compared instead.
                        if (!Embedded) continue;
                        string blob = Path.Combine(memDir, file.Substring(MemPrefix.Length) + ".bundle");
                        if (!File.Exists(blob)) continue;
                        // The recorded stamp for a memory entry is only the byte count, so this
                        // compares against that.
                        if (new FileInfo(blob).Length.ToString() != line.Substring(i + 1)) continue;
                        prefetched[file] = AssetBundle.LoadFromFileAsync(blob);
                        started++;
                        continue;
                    }

                    // Paths in the list are already full paths, so they match the keys Serve
                    // builds with GetFullPath.
                    if (File.Exists(file) && Stamp(file) == line.Substring(i + 1))
                    {
                        prefetched[file] = AssetBundle.LoadFromFileAsync(file);
                        started++;
                    }
                }

                EarlyPatcher.Log.LogInfo("Mod bundle prefetch: started opening " + started + " mod asset bundles in the background");
            }
            catch (Exception e)
            {
                EarlyPatcher.Log.LogWarning("Mod bundle prefetch unavailable: " + e.Message);
            }
        }

        // Hands the bundle started for this key to this load. The entry is removed once claimed, so
        // a second load of the same key runs the original method and does not get the same bundle
        // twice. Returns true when the original method should run.
        static bool Claim(string key, ref AssetBundle result)
        {
            AssetBundleCreateRequest req;
            lock (gate)
            {
                if (!prefetched.TryGetValue(key, out req)) return true;
                prefetched.Remove(key);
            }

            // Reading assetBundle before the request has finished makes the load complete
            // synchronously.
            var bundle = req.assetBundle;
            // A failed prefetch yields no bundle; the original method then opens the file itself.
            if (!bundle) return true;

            result = bundle;
            lock (gate) served++;
            return false;
        }

        // Hands back an already open bundle when it was started above. Returns true when the
        // original method should run.
        static bool Serve(string path, uint crc, ulong offset, ref AssetBundle result)
        {
            // An empty table short-circuits every later load with no path work.
            if (prefetched.Count == 0 || crc != 0 || offset != 0 || string.IsNullOrEmpty(path)) return true;

            string key;
            try { key = Path.GetFullPath(path); }
            catch { return true; }

            return Claim(key, ref result);
        }

        // Records a bundle from the plugins folder that this launch loaded, so the next
        // launch prefetches it.
        static void Record(string path, uint crc, ulong offset, AssetBundle result)
        {
            if (!recording || !result || crc != 0 || offset != 0 || string.IsNullOrEmpty(path)) return;

            try
            {
                var full = Path.GetFullPath(path);
                // Only bundles under the plugins folder are recorded; game bundles are not
                // prefetched.
                if (!full.StartsWith(pluginsPath, StringComparison.OrdinalIgnoreCase)) return;
                lock (gate)
                {
                    if (!recording || !recorded.Add(full)) return;

                    // The stamp is taken now, after the load, so next launch compares against the
                    // file as it was when it loaded.
                    File.AppendAllText(newListPath, full + "|" + Stamp(full) + "\n");
                }
            }
            catch { }
        }

        static string Key(byte[] bytes)
        {
            using (var sha = SHA1.Create())
                return MemPrefix + BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
        }

        static bool ServeMemory(byte[] bytes, uint crc, ref AssetBundle result)
        {
            pendingBytes = null;
            pendingKey = null;
            // Both pending values are cleared first so a postfix never writes bytes from an
            // earlier call; blobs under 1024 bytes are not worth hashing or caching.
            if (bytes == null || bytes.Length < 1024 || crc != 0) return true;

            string key;
            try { key = Key(bytes); }
            catch { return true; }
            // Set before the lookup so the postfix can record the bytes even when this call was
            // not served.
            pendingKey = key;
            pendingBytes = bytes;

            return Claim(key, ref result);
        }

        // LoadFromMemory(byte[] [, uint crc]) and LoadFromMemory(byte[], uint, ulong)
        static bool MemoryPrefix(ref AssetBundle __result, object[] __args)
        {
            // The crc, when present, is the second argument; an absent one counts as 0.
            uint crc = __args.Length > 1 && __args[1] is uint u ? u : 0;
            return ServeMemory(__args[0] as byte[], crc, ref __result);
        }

        // LoadFromStream(Stream [, uint crc [, ulong offset]]). Only a seekable, readable
        // stream is read, from its current position, and the position is put back.
        static bool StreamPrefix(ref AssetBundle __result, object[] __args)
        {
            var stream = __args[0] as Stream;
            pendingBytes = null;
            pendingKey = null;

            uint crc = __args.Length > 1 && __args[1] is uint u ? u : 0;
            if (stream == null || !stream.CanSeek || !stream.CanRead || crc != 0) return true;

            byte[] bytes;
            try
            {
                long start = stream.Position;
                long remaining = stream.Length - start;
                // Over int.MaxValue cannot fit in one array.
                if (remaining < 1024 || remaining > int.MaxValue) return true;
                bytes = new byte[(int)remaining];

                // Streams are not obliged to fill a read.
                int got = 0;
                while (got < bytes.Length)
                {
                    int n = stream.Read(bytes, got, bytes.Length - got);
                    if (n <= 0) break;
                    got += n;
                }
                // Put back before the original method runs so it reads the stream from where the
                // caller left it.
                stream.Position = start;
                if (got != bytes.Length) return true;
            }
            catch { return true; }

            // The stream's crc was already checked to be 0 above.
            return ServeMemory(bytes, 0, ref __result);
        }

        static void MemoryPostfix(AssetBundle __result)
        {
            var bytes = pendingBytes;
            var key = pendingKey;
            pendingBytes = null;
            pendingKey = null;
            if (!recording || !__result || bytes == null || key == null) return;
            // The key is added even if the write below fails, so Finish keeps whatever blob exists
            // for it.
            lock (gate)
                if (!recording || !recorded.Add(key)) return;

            try
            {
                Directory.CreateDirectory(memDir);
                var blob = Path.Combine(memDir, key.Substring(MemPrefix.Length) + ".bundle");

                // Written through a temporary file so an interrupted write never leaves a
                // truncated bundle; a blob of the wrong length is replaced.
                if (!File.Exists(blob) || new FileInfo(blob).Length != bytes.Length)
                {
                    File.WriteAllBytes(blob + ".tmp", bytes);
                    // File.Move does not overwrite, so the old blob has to go first.
                    if (File.Exists(blob)) File.Delete(blob);
                    File.Move(blob + ".tmp", blob);
                }
                lock (gate) File.AppendAllText(newListPath, key + "|" + bytes.Length + "\n");
            }
            catch { }
        }

        // LoadFromFile(string [, uint crc [, ulong offset]])
        static bool Prefix1(string path, ref AssetBundle __result) => Serve(path, 0, 0, ref __result);
        static bool Prefix2(string path, uint crc, ref AssetBundle __result) => Serve(path, crc, 0, ref __result);
        static bool Prefix3(string path, uint crc, ulong offset, ref AssetBundle __result) => Serve(path, crc, offset, ref __result);

        static void Postfix1(string path, AssetBundle __result) => Record(path, 0, 0, __result);
        static void Postfix2(string path, uint crc, AssetBundle __result) => Record(path, crc, 0, __result);
        static void Postfix3(string path, uint crc, ulong offset, AssetBundle __result) => Record(path, crc, offset, __result);

        // Called once startup has finished. Stops recording, closes any prefetched bundle
        // nothing claimed and deletes cached bytes that were not loaded this launch.
        public static void Finish()
        {
            int unused = 0;
            lock (gate)
            {
                if (!recording) return;
                recording = false;

                foreach (var req in prefetched.Values)
                {
                    try
                    {
                        var bundle = req.assetBundle;
                        // A bundle nobody claimed still holds memory; unloading with true also
                        // frees anything loaded from it.
                        if (bundle) { bundle.Unload(true); unused++; }
                    }
                    catch { }
                }
                prefetched.Clear();
            }

            try
            {
                if (Directory.Exists(memDir))
                    foreach (var f in Directory.GetFiles(memDir))
                    {
                        string name = Path.GetFileNameWithoutExtension(f);
                        // Leftover temporary files and blobs not loaded this launch are removed,
                        // so the cache only holds bundles the next list names.
                        if (f.EndsWith(".tmp", StringComparison.Ordinal) || !recorded.Contains(MemPrefix + name))
                            File.Delete(f);
                    }
            }
            catch { }

            if (started > 0 || recorded.Count > 0)
                EarlyPatcher.Log.LogInfo("Mod bundle prefetch: " + served + " of " + started + " prefetched mod bundles used (" + unused + " unused, closed); " + recorded.Count + " recorded for next launch");
        }
    }
}
