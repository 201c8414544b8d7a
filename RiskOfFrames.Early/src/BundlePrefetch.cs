using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;
using HarmonyLib;
using BepInEx;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RiskOfFrames.Early {
    /// <summary>
    /// Starts loading Risk of Rain 2's own asset bundles early.
    ///
    /// Every bundle inside the game's StreamingAssets folder that the game
    /// requests before it finishes loading is recorded to a list. On the next
    /// launch a <c>LoadFromFileAsync</c> is started for every entry of that
    /// list as soon as the first plugin loads.
    ///
    /// When Addressables begins loading one of those bundles, the prefetched
    /// load operation is handed over instead of starting a second load of the
    /// same file. Bundles whose CRC does not match load as usual.
    /// </summary>
    internal static class BundlePrefetch
    {
        /// <summary>
        /// recorded keeps request order for the log; recordedSet gives case-insensitive duplicate
        /// checks on the same paths.
        /// </summary>
        static readonly List<(string Path, uint Crc)> recorded = new List<(string, uint)>();
        static readonly HashSet<string> recordedSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, (object Operation, uint Crc)> prefetched =
            new Dictionary<string, (object, uint)>(StringComparer.OrdinalIgnoreCase);

        static string listPath, newListPath, streamingAssets;
        /// <summary>
        /// Once cleared it is never set again in this process, so recording stops for good.
        /// </summary>
        static bool recording = true;  // cleared once RoR2.RoR2Application.loadFinished is set
        static bool started;
        static int served;
        static FieldInfo transformedId, requestOperation, provideHandle, downloadedBytes, options;
        static MethodInfo getLoadInfo, addCallback, localCompleted;
        static PropertyInfo crcProperty, loadFinished;

        public static void Init()
        {
            // Kept here as well, because Init runs before EarlyPatcher assigns its own copy.
            pluginsPath = Path.GetFullPath(Paths.PluginPath);
            listPath = Path.Combine(Paths.CachePath, "RiskOfFrames-bundles.txt");
            newListPath = listPath + ".new";
            // The list recorded during the previous run replaces the old one.
            if (File.Exists(newListPath)) {
                File.Copy(newListPath, listPath, true);
                File.Delete(newListPath);
            }
        }

        static string pluginsPath;
        static bool engineLoaded;

        public static void OnAssemblyLoaded(Assembly asm)
        {
            // Same engine-ready test as EarlyPatcher.EngineReady; started keeps Start to one call.
            if (started || asm.IsDynamic) return;
            string location;
            try { location = asm.Location; } catch { return; }
            if (string.IsNullOrEmpty(location)) return;
            if (!Path.GetFullPath(location).StartsWith(pluginsPath, StringComparison.OrdinalIgnoreCase)) return;
            if (!engineLoaded) {
                foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies()) {
                    try {
                        if (a.GetName().Name == "UnityEngine.CoreModule") { engineLoaded = true; break; }
                    } catch { }
                }
                // engineLoaded is only cached once true, so the domain is scanned again on each
                // plugin load until the engine shows up.
                if (!engineLoaded) return;
            }
            started = true;
            Start();
        }

        static void Start()
        {
            try {
                // Nothing is prefetched unless the hand-over patch is installed, otherwise the
                // prefetched loads would duplicate the game's own loads.
                if (!PatchAddressables()) return;
                streamingAssets = Path.GetFullPath(Application.streamingAssetsPath);
                if (!File.Exists(listPath)) return;
                foreach (string line in File.ReadAllLines(listPath)) {
                    // LastIndexOf is used because the path itself may contain '|'; the CRC is
                    // always the last field, as written by BeginPostfix.
                    int sep = line.LastIndexOf('|');
                    if (sep <= 0) continue;
                    string path = line.Substring(0, sep);
                    if (!uint.TryParse(line.Substring(sep + 1), out uint crc)) continue;
                    // The first entry wins for a duplicate path, and files that have since
                    // disappeared are skipped.
                    if (prefetched.ContainsKey(path) || !File.Exists(path)) continue;
                    // Paths from the list are limited to StreamingAssets even if the cache file
                    // was edited.
                    if (!Path.GetFullPath(path).StartsWith(streamingAssets, StringComparison.OrdinalIgnoreCase)) continue;
                    prefetched[path] = (StartLoad(path, crc), crc);
                }
                EarlyPatcher.Log.LogInfo("Bundle prefetch: started " + prefetched.Count
                    + " game asset bundles in the background");
            } catch (Exception ex) {
                EarlyPatcher.Log.LogWarning("Bundle prefetch unavailable: " + ex.Message);
            }
        }

        private static object StartLoad(string path, uint crc)
        {
            return AssetBundle.LoadFromFileAsync(path, crc);
        }

        static bool PatchAddressables()
        {
            Type providerType = AccessTools.TypeByName(
                "UnityEngine.ResourceManagement.ResourceProviders.AssetBundleResource");
            if (providerType == null) return false;
            transformedId = AccessTools.Field(providerType, "m_TransformedInternalId");
            requestOperation = AccessTools.Field(providerType, "m_RequestOperation");
            provideHandle = AccessTools.Field(providerType, "m_ProvideHandle");
            downloadedBytes = AccessTools.Field(providerType, "m_DownloadedBytes");
            options = AccessTools.Field(providerType, "m_Options");
            getLoadInfo = AccessTools.Method(providerType, "GetLoadInfo");
            addCallback = AccessTools.Method(providerType, "AddCallbackInvokeIfDone");
            localCompleted = AccessTools.Method(providerType, "LocalRequestOperationCompleted");
            MethodInfo begin = AccessTools.Method(providerType, "BeginOperation");
            Type opsType = AccessTools.TypeByName(
                "UnityEngine.ResourceManagement.ResourceProviders.AssetBundleRequestOptions");
            crcProperty = AccessTools.Property(opsType, "Crc");
            Type appType = AccessTools.TypeByName("RoR2.RoR2Application");
            loadFinished = appType == null ? null : AccessTools.Property(appType, "loadFinished");
            // loadFinished is left out of the check: without it prefetch still works, and
            // recording simply never stops.
            if (transformedId == null || requestOperation == null || provideHandle == null
                || downloadedBytes == null || options == null || getLoadInfo == null
                || addCallback == null || localCompleted == null || begin == null || crcProperty == null) {
                EarlyPatcher.Log.LogInfo("Bundle prefetch: Addressables layout not recognised; disabled");
                return false;
            }
            var harmony = new Harmony("renrovan.RiskOfFrames.Early.BundlePrefetch");
            harmony.Patch(begin,
                prefix: new HarmonyMethod(typeof(BundlePrefetch), nameof(BeginPrefix)),
                postfix: new HarmonyMethod(typeof(BundlePrefetch), nameof(BeginPostfix)));
            return true;
        }

        /// <summary>The CRC from the resource's request options, or 0 when it
        /// has none.</summary>
        static uint CrcOf(object resource)
        {
            object o = options.GetValue(resource);
            // The cast assumes Crc is a uint property; 0 must also be the recorded value for
            // bundles without options so that the comparison in BeginPrefix matches.
            return o != null ? (uint)crcProperty.GetValue(o) : 0u;
        }

        /// <summary>Runs for every bundle the game requests. Returning
        /// <c>false</c> hands a bundle that is already being loaded over to the
        /// game instead of starting a second load of the same file.</summary>
        static bool BeginPrefix(object __instance)
        {
            // Fast path for each request once every prefetched bundle has been handed over, or if
            // none were started.
            if (prefetched.Count == 0) return true;
            try {
                // GetLoadInfo fills its out parameters into info[1] (load type) and info[2]
                // (path).
                object[] info = { provideHandle.GetValue(__instance), null, null };
                getLoadInfo.Invoke(null, info);
                // Local bundles only.
                if (info[1]?.ToString() != "Local" || !(info[2] is string path)) return true;
                // A CRC mismatch falls back to a normal load; the prefetched load stays in the
                // dictionary and is not used.
                if (!prefetched.TryGetValue(path, out var bundle) || bundle.Crc != CrcOf(__instance)) return true;

                // Removed before hand-over so that the same operation is never given to two
                // resources.
                prefetched.Remove(path);
                // These fields are set as the provider's own local load would set them, so that
                // its completion code finds them consistent.
                downloadedBytes.SetValue(__instance, 0L);
                transformedId.SetValue(__instance, path);  // m_TransformedInternalId
                requestOperation.SetValue(__instance, bundle.Operation);
                // Completes the resource once the prefetched load has finished.
                Action<AsyncOperation> completed = (Action<AsyncOperation>)
                    Delegate.CreateDelegate(typeof(Action<AsyncOperation>), __instance, localCompleted);
                addCallback.Invoke(__instance, new object[] { bundle.Operation, completed });
                served++;
                if (prefetched.Count == 0)
                    EarlyPatcher.Log.LogInfo("Bundle prefetch: all " + served + " prefetched bundles were used");
                // Skips the original BeginOperation so that no second load of the file starts.
                return false;
            } catch (Exception ex) {
                EarlyPatcher.Log.LogWarning("Bundle prefetch hand-over failed, loading normally: " + ex.Message);
                return true;
            }
        }

        /// <summary>Records each bundle inside the game's own StreamingAssets
        /// folder that is requested before the game finishes loading, for the
        /// next launch.</summary>
        static void BeginPostfix(object __instance) {
            if (!recording) return;
            try {
                // The first request after loading finishes ends recording and is not itself
                // recorded.
                if (loadFinished != null && (bool)loadFinished.GetValue(null)) {
                    recording = false;
                    EarlyPatcher.Log.LogInfo("Bundle prefetch: recorded " + recorded.Count
                        + " startup bundles; " + served + " served from prefetch, "
                        + prefetched.Count + " prefetched but unused");
                    return;
                }
                string path = transformedId.GetValue(__instance) as string;
                if (string.IsNullOrEmpty(path) || recordedSet.Contains(path) || streamingAssets == null) return;
                if (!Path.GetFullPath(path).StartsWith(streamingAssets, StringComparison.OrdinalIgnoreCase)) return;
                recordedSet.Add(path);
                uint crc = CrcOf(__instance);
                recorded.Add((path, crc));
                // Appended one line at a time so that a crash mid-startup still leaves a usable
                // partial list.
                File.AppendAllText(newListPath, path + "|" + crc + "\n");
            } catch { }  // recording is optional; the game must not fail because of it
        }
    }
}
