using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RiskOfFrames.Early {
    /// <summary>
    /// Makes CharacterFixer's startup loads run in parallel.
    ///
    /// While its Awake runs, every LoadThing call is recorded instead of
    /// performed. After Awake the recorded item display rule sets are loaded
    /// through Addressables all at once, then every follower prefab they
    /// reference by address, and each prefab is written back into its rule.
    /// </summary>
    internal static class CharacterFixerLoads {
        private static List<string> deferred;
        private static bool applied;

        public static void Apply(Assembly asm) {
            // Set before validation, so a failed layout check is not retried for later loads.
            if (applied) return;
            applied = true;
            Type t = asm.GetType("CharacterFixer.CharacterFixer");
            MethodInfo awake = t == null ? null : AccessTools.Method(t, "Awake");
            MethodInfo load = t == null ? null : AccessTools.Method(t, "LoadThing");
            if (awake == null || load == null) {
                EarlyPatcher.Log.LogInfo("CharacterFixer layout not recognised; left as is");
                return;
            }
            var harmony = new Harmony("renrovan.RiskOfFrames.Early.CharacterFixer");
            harmony.Patch(awake,
                prefix: new HarmonyMethod(typeof(CharacterFixerLoads), nameof(AwakePrefix)),
                postfix: new HarmonyMethod(typeof(CharacterFixerLoads), nameof(AwakePostfix)));
            harmony.Patch(load, prefix: new HarmonyMethod(typeof(CharacterFixerLoads), nameof(LoadThingPrefix)));
            EarlyPatcher.Log.LogInfo("CharacterFixer: startup loads will run in parallel");
        }

        /// <summary>While Awake runs, LoadThing calls are recorded; outside of
        /// Awake LoadThing keeps its original behaviour.</summary>
        private static void AwakePrefix() {
            // A non-null list marks that Awake is running; LoadThingPrefix uses it as its switch.
            deferred = new List<string>();
        }

        private static bool LoadThingPrefix(string thing) {
            if (deferred == null) return true;
            deferred.Add(thing);
            // Returning false skips the original load; it happens later in AwakePostfix.
            return false;
        }

        // Runs after Awake and performs the recorded loads.
        private static void AwakePostfix() {
            List<string> assets = deferred;
            // Cleared first so that LoadThing calls from here on or from later code run normally.
            deferred = null;
            if (assets == null || assets.Count == 0) return;
            var sw = Stopwatch.StartNew();
            // Phase 1: every rule-set asset the loops will ask for, in parallel.
            var sets = new List<AsyncOperationHandle<ItemDisplayRuleSet>>(assets.Count);
            // All loads start before any wait, so they overlap instead of running one after
            // another.
            foreach (string thing in assets) sets.Add(Addressables.LoadAssetAsync<ItemDisplayRuleSet>(thing));
            // Phase 2: prefab references inside the rule sets, after the sets themselves.
            var entries = new List<(ItemDisplayRuleSet Set, int Group, int Rule, AsyncOperationHandle<GameObject> Op)>();
            foreach (var opSet in sets) {
                // Waiting in list order is enough; the remaining sets keep loading in the
                // meantime.
                ItemDisplayRuleSet set = opSet.WaitForCompletion();
                if (set == null) continue;
                for (int i = 0; i < set.keyAssetRuleGroups.Length; i++) {
                    ItemDisplayRule[] rules = set.keyAssetRuleGroups[i].displayRuleGroup.rules;
                    for (int j = 0; j < rules.Length; j++) {
                        // Rules that already hold a prefab are left alone and need no load.
                        if (rules[j].followerPrefab != null) continue;
                        AssetReferenceGameObject addr = rules[j].followerPrefabAddress;
                        if (addr == null || !addr.RuntimeKeyIsValid()) continue;
                        // Indices are stored instead of the rule, because ItemDisplayRule is
                        // written back through a ref into the array.
                        entries.Add((set, i, j, addr.LoadAssetAsync()));
                    }
                }
            }
            // Phase 3: write each result back into its rule.
            foreach (var entry in entries) {
                // A ref is used so that the assignment changes the array element and not a copy.
                ref ItemDisplayRule rule = ref entry.Set.keyAssetRuleGroups[entry.Group].displayRuleGroup.rules[entry.Rule];
                rule.followerPrefab = entry.Op.WaitForCompletion();
            }
            EarlyPatcher.Log.LogInfo("CharacterFixer: " + assets.Count + " rule sets and " + entries.Count
                + " display prefabs loaded in " + sw.Elapsed.TotalSeconds.ToString("0.00") + "s");
        }
    }
}
