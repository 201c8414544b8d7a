using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace RiskOfFrames;

// Target searches filter their candidates lazily: a candidate's raycast and
// visibility check run only when the caller enumerates that far. Candidates
// are checked in order, so every element a caller reads is the same as in
// vanilla's results. Callers that only need the first match stop paying
// once they have it.
//
// Homing missiles re-ran the search every physics step with nothing in
// range. They now retry every 0.1 s, and targets that appear early are picked
// up on the retry. Missiles with something to aim at still search every
// step, and a newly shot missile always searches immediately.
internal sealed class FasterTargetSearch : Feature
{
    private static FasterTargetSearch? instance;
    private const float MissileRetrySeconds = 0.1f;

    private sealed class MissileState
    {
        public float nextSearch;
    }

    /// <summary>
    /// Keyed weakly on the missile, so a destroyed missile's retry time goes with it. A missile
    /// with no entry yet always searches, which is why a newly shot missile searches at once.
    /// </summary>
    private static readonly ConditionalWeakTable<MissileController, MissileState> missileStates = new();

    public override string Name => "Faster Target Searches";

    public override string Description =>
        "Target searches (AI, homing missiles, orbs, items) check line of sight " +
        "only until the caller has its answer (same results as vanilla). Homing " +
        "missiles with nothing to target retry every 0.1 s instead of every " +
        "physics step.";

    public override void Install(Harmony harmony)
    {
        instance = this;

        // All three private fields must bind, or GetResults is never patched and vanilla search
        // runs untouched.
        if (!SearchAccess.Ready)
        {
            Disable("BullseyeSearch layout changed");
            return;
        }

        harmony.Patch(
            AccessTools.Method(typeof(BullseyeSearch), nameof(BullseyeSearch.GetResults), Type.EmptyTypes),
            prefix: new HarmonyMethod(typeof(FasterTargetSearch), nameof(GetResultsPrefix)));
        harmony.Patch(
            AccessTools.Method(typeof(MissileController), "FindTarget"),
            prefix: new HarmonyMethod(typeof(FasterTargetSearch), nameof(FindTargetPrefix)),
            postfix: new HarmonyMethod(typeof(FasterTargetSearch), nameof(FindTargetPostfix)));
    }

    // Return a lazy replica of BullseyeSearch.GetResults that filters the
    // search's own candidate list. If that list can't be read, vanilla runs.
    private static bool GetResultsPrefix(BullseyeSearch __instance, ref IEnumerable<HurtBox> __result)
    {
        if (instance == null || !instance.Enabled) return true;
        var lazy = SearchAccess.Lazy(__instance);
        // A null result means the candidate field did not hold a List<CandidateInfo>, so the
        // original method runs instead.
        if (lazy == null) return true;
        __result = lazy;
        return false;
    }

    // Inside the retry window: skip this search and report no target.
    // Otherwise search as vanilla.
    private static bool FindTargetPrefix(MissileController __instance, ref Transform __result)
    {
        if (instance == null || !instance.Enabled) return true;
        // The window is measured in fixed time, the same clock the postfix writes, so pausing or
        // time scaling shifts both alike.
        if (missileStates.TryGetValue(__instance, out var state) &&
            Time.fixedTime < state.nextSearch)
        {
            // Null is what vanilla returns for no target, so the missile behaves as if the search
            // found nothing.
            __result = null!;
            RofStats.MissileSearchesSkipped++;
            return false;
        }
        return true;
    }

    // Remember when an empty-handed search came up; a search the prefix skipped leaves the
    // retry time as it was.
    private static void FindTargetPostfix(MissileController __instance, Transform __result, bool __runOriginal)
    {
        if (instance == null || !instance.Enabled || !__runOriginal) return;
        var state = missileStates.GetOrCreateValue(__instance);
        // A found target stores 0, which fixed time always exceeds, so the next step searches
        // again. An empty search at fixed time 12.00 blocks searches until 12.10.
        state.nextSearch = __result ? 0f : Time.fixedTime + MissileRetrySeconds;
    }

    // BullseyeSearch keeps the private state this replica needs. These readers
    // bind once, and the feature is disabled if they don't match.
    private sealed class SearchAccess : BullseyeSearch
    {
        private static readonly FieldInfo candidatesField =
            AccessTools.Field(typeof(BullseyeSearch), "candidatesEnumerable");
        private static readonly FieldInfo positionField =
            AccessTools.Field(typeof(BullseyeSearch.CandidateInfo), "position");
        private static readonly FieldInfo hurtBoxField =
            AccessTools.Field(typeof(BullseyeSearch.CandidateInfo), "hurtBox");

        public static bool Ready =>
            candidatesField != null && positionField != null && hurtBoxField != null;

        public static IEnumerable<HurtBox>? Lazy(BullseyeSearch search)
        {
            if (!(candidatesField.GetValue(search) is List<CandidateInfo> candidates)) return null;
            return new LazyResults(candidates, search.filterByLoS, search.searchOrigin,
                search.queryTriggerInteraction, search.viewer);
        }

        /// Filters candidates one by one on demand. Results come back in
        /// candidate order, so producing items 0..index in sequence gives
        /// the same items as filtering the whole list.
        private sealed class LazyResults : IEnumerable<HurtBox>
        {
            private readonly List<CandidateInfo> candidates;
            private readonly bool lineOfSight;
            private readonly Vector3 origin;
            private readonly QueryTriggerInteraction triggers;
            private readonly CharacterBody? viewer;
            /// <summary>
            /// Read once here, so each candidate checks a bool rather than a Unity null test on the
            /// viewer.
            /// </summary>
            private readonly bool hasViewer;
            /// <summary>
            /// Shared by every enumeration of this result, so a second pass or an ElementAt call
            /// reuses the checks already done and never repeats a raycast.
            /// </summary>
            private readonly List<HurtBox> accepted = new();
            private int nextCandidate;

            public LazyResults(List<CandidateInfo> candidates, bool lineOfSight, Vector3 origin,
                QueryTriggerInteraction triggers, CharacterBody? viewer)
            {
                this.candidates = candidates;
                this.lineOfSight = lineOfSight;
                this.origin = origin;
                this.triggers = triggers;
                this.viewer = viewer;
                this.hasViewer = viewer;
            }

            private bool Produce(int index)
            {
                // Stops as soon as index is filled, so later candidates are never raycast unless
                // someone reads that far.
                while (accepted.Count <= index)
                {
                    if (nextCandidate >= candidates.Count) return false;
                    var candidate = candidates[nextCandidate++];
                    if (lineOfSight)
                    {
                        var direction = candidate.position - origin;
                        // A world-layer hit anywhere between origin and candidate blocks it. The
                        // ray length is exactly the distance, so geometry behind the target does
                        // not count.
                        if (Physics.Raycast(origin, direction, direction.magnitude, LayerIndex.world.mask, triggers))
                            continue;
                    }
                    if (hasViewer)
                    {
                        var body = candidate.hurtBox.healthComponent.gameObject.GetComponent<CharacterBody>();
                        // A hurtbox whose object has no CharacterBody passes the visibility test.
                        if (body && body.GetVisibilityLevel(viewer) < VisibilityLevel.Visible) continue;
                    }
                    accepted.Add(candidate.hurtBox);
                }
                return true;
            }

            public IEnumerator<HurtBox> GetEnumerator()
            {
                // Each MoveNext produces at most one more accepted item, so a caller that stops
                // early never triggers further filtering.
                for (int i = 0; Produce(i); i++) yield return accepted[i];
            }

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
