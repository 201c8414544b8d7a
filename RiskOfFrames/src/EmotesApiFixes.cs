/*
 * Cuts idle per-frame work from CustomEmotesAPI, whose types and members are found by reflection
 * at install. Postfixes on AddSource and DeactivateConstraints disable an EmoteConstraint
 * behaviour whose constraintActive flag is false and remember it in disabledByUs. A postfix on
 * ActivateConstraints re-enables only the remembered ones. A prefix on BoneMapper.TwoPartThing
 * handles the idle none state through cached field accessors and a per-mapper cache, and skips the
 * original only when that succeeds. OnDisabled re-enables every remembered constraint and clears
 * the cache, and Update prunes both collections periodically.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RiskOfFrames
{
    /// <summary>
    /// CustomEmotesAPI puts an EmoteConstraint on bones and keeps them running even while
    /// nobody is emoting. A constraint that is not active is disabled here and enabled
    /// again as soon as it is activated.
    ///
    /// BoneMapper.TwoPartThing runs every frame on two-part characters. In the idle "none"
    /// state it is handled here, with the per-mapper results cached; in any other state, or
    /// if anything goes wrong, the original method runs.
    /// </summary>
    internal sealed class EmotesApiFixes : Feature
    {
        public override string Name => "CustomEmotesAPI Idle Cost";
        public override string Description =>
            "If CustomEmotesAPI is installed: stop its per-bone constraints and per-character " +
            "cleanup from running every frame while nobody is emoting. No visible change.";

        /// <summary>
        /// Static handle, because the Harmony patch methods are static and reach the feature
        /// through it.
        /// </summary>
        private static EmotesApiFixes instance;
        /// <summary>
        /// Holds only the constraints this feature turned off. ActivatePostfix re-enables just
        /// these, and OnDisabled restores all of them.
        /// </summary>
        private readonly HashSet<Behaviour> disabledByUs = new HashSet<Behaviour>();

        // Accessors and reflected members are looked up once.
        private Type constraintType;
        private System.Reflection.FieldInfo constraintActive;
        private Type mapperType;
        private AccessTools.FieldRef<object, Animator> a1;
        private AccessTools.FieldRef<object, Animator> a2;
        private AccessTools.FieldRef<object, SkinnedMeshRenderer> smr2;
        private AccessTools.FieldRef<object, bool> twopart;
        private AccessTools.FieldRef<object, bool> jank;
        private AccessTools.FieldRef<object, bool> ragdolling;
        private AccessTools.FieldRef<object, bool> oneFrameAnimatorLeeWay;
        private AccessTools.FieldRef<object, object> currentClip;

        // Per mapper, computed from the model hierarchy the first time the steady state is seen.
        private sealed class MapperCache
        {
            public Component ik;
            public bool ikChecked;
            public bool enableA1;
        }
        /// <summary>
        /// Keyed by the mapper's instance ID. Entries are never invalidated one by one, only
        /// cleared all at once.
        /// </summary>
        private readonly Dictionary<int, MapperCache> mapperCache = new Dictionary<int, MapperCache>();

        public override void Install(Harmony harmony)
        {
            instance = this;

            // TypeByName returns null when the type is not loaded, so without CustomEmotesAPI
            // installation stops here and nothing is patched.
            constraintType = AccessTools.TypeByName("EmoteConstraint");
            mapperType = AccessTools.TypeByName("BoneMapper");
            if (constraintType == null || mapperType == null)
            {
                Disable("CustomEmotesAPI not installed");
                return;
            }

            constraintActive = AccessTools.Field(constraintType, "constraintActive");
            var activate = AccessTools.Method(constraintType, "ActivateConstraints");
            var deactivate = AccessTools.Method(constraintType, "DeactivateConstraints");
            var addSource = AccessTools.Method(constraintType, "AddSource");
            var twoPart = AccessTools.Method(mapperType, "TwoPartThing");
            // If any field or method is missing, the feature is disabled before any patch is
            // applied, so either all four patches go in or none do.
            if (constraintActive == null || activate == null || deactivate == null || addSource == null || twoPart == null)
            {
                Disable("unrecognised CustomEmotesAPI version");
                return;
            }
            // FieldRefAccess throws when a field is absent or has an unexpected type, and that
            // also disables the feature, with the exception message added to the reason.
            try
            {
                a1 = AccessTools.FieldRefAccess<Animator>(mapperType, "a1");
                a2 = AccessTools.FieldRefAccess<Animator>(mapperType, "a2");
                smr2 = AccessTools.FieldRefAccess<SkinnedMeshRenderer>(mapperType, "smr2");
                twopart = AccessTools.FieldRefAccess<bool>(mapperType, "twopart");
                jank = AccessTools.FieldRefAccess<bool>(mapperType, "jank");
                ragdolling = AccessTools.FieldRefAccess<bool>(mapperType, "ragdolling");
                oneFrameAnimatorLeeWay = AccessTools.FieldRefAccess<bool>(mapperType, "oneFrameAnimatorLeeWay");
                currentClip = AccessTools.FieldRefAccess<object>(mapperType, "currentClip");
            }
            catch (Exception e)
            {
                Disable("unrecognised CustomEmotesAPI version: " + e.Message);
                return;
            }

            harmony.Patch(activate, postfix: new HarmonyMethod(typeof(EmotesApiFixes), nameof(ActivatePostfix)));
            harmony.Patch(deactivate, postfix: new HarmonyMethod(typeof(EmotesApiFixes), nameof(DeactivatePostfix)));
            harmony.Patch(addSource, postfix: new HarmonyMethod(typeof(EmotesApiFixes), nameof(AddSourcePostfix)));
            harmony.Patch(twoPart, prefix: new HarmonyMethod(typeof(EmotesApiFixes), nameof(TwoPartThingPrefix)));
        }

        /// <summary>
        /// AddSource and DeactivateConstraints can each leave a constraint idle, so both are
        /// followed by the same check.
        /// </summary>
        private static void AddSourcePostfix(Behaviour __instance) => instance?.DisableIfIdle(__instance);
        private static void DeactivatePostfix(Behaviour __instance) => instance?.DisableIfIdle(__instance);

        /// <summary>
        /// Remove returns true only for constraints this feature disabled, so constraints turned
        /// off elsewhere stay as they are.
        /// </summary>
        private static void ActivatePostfix(Behaviour __instance)
        {
            if (instance != null && __instance && instance.disabledByUs.Remove(__instance))
                __instance.enabled = true;
        }

        private void DisableIfIdle(Behaviour constraint)
        {
            // An already-disabled constraint is skipped, so a constraint turned off elsewhere is
            // never recorded and later re-enabled here. constraintActive is read by reflection on
            // every call.
            if (!Enabled || !constraint || !constraint.enabled || (bool)constraintActive.GetValue(constraint)) return;
            constraint.enabled = false;
            disabledByUs.Add(constraint);
        }

        protected override void OnEnabled()
        {
            // Constraints that already exist when the feature is switched on are swept once here,
            // because the postfixes only see later calls.
            foreach (var c in UnityEngine.Object.FindObjectsOfType(constraintType))
                DisableIfIdle(c as Behaviour);
        }

        protected override void OnDisabled()
        {
            foreach (Behaviour b in disabledByUs)
                if (b) b.enabled = true;
            disabledByUs.Clear();
            mapperCache.Clear();
        }

        public override void Update()
        {
            // Every 600 frames, destroyed constraints are pruned, and the mapper cache is dropped
            // entirely once it holds more than 512 entries. A dropped mapper is rebuilt the next
            // time its steady state is seen.
            if (Time.frameCount % 600 != 0) return;
            disabledByUs.RemoveWhere(b => !b);
            if (mapperCache.Count > 512) mapperCache.Clear();
        }

        // Handles the "none" steady state of TwoPartThing. If the steady state cannot be
        // identified, or anything fails, the real method runs.
        private static bool TwoPartThingPrefix(MonoBehaviour __instance)
        {
            // A false return from a Harmony prefix skips TwoPartThing, so the original is skipped
            // only when TrySteadyState handled the call. Any exception lets the original run.
            if (instance == null || !instance.Enabled || !__instance) return true;
            try { return !instance.TrySteadyState(__instance); }
            catch { return true; }
        }

        private bool TrySteadyState(MonoBehaviour mapper)
        {
            Animator anim2 = a2(mapper);

            // The shortcut applies only when no clip is playing, the mapper is two-part, a2 exists
            // and is already disabled, and its layer-0 state is named none. In every other case,
            // returning false sends the call to the original.
            if (currentClip(mapper) != null || !twopart(mapper) || !anim2 || anim2.enabled) return false;
            AnimatorStateInfo state = anim2.GetCurrentAnimatorStateInfo(0);
            if (!state.IsName("none")) return false;

            int key = mapper.GetInstanceID();
            // enableA1 is worked out once per mapper, from hierarchy names and the value of jank
            // at that moment, and then reused on every later frame.
            if (!mapperCache.TryGetValue(key, out MapperCache cache))
            {
                SkinnedMeshRenderer smr = smr2(mapper);
                string modelName = smr && smr.transform.parent ? smr.transform.parent.gameObject.name : "";
                string a2Parent = anim2.transform.parent ? anim2.transform.parent.name : "";
                cache = new MapperCache
                {
                    enableA1 = modelName == "mdlCHEF" || a2Parent == "Bastian"
                               || (jank(mapper) && a2Parent != "mdlAssassin"),
                };
                mapperCache[key] = cache;
            }

            // While ragdolling, a1 is left alone and oneFrameAnimatorLeeWay is not set. a2 is
            // disabled in either case.
            if (!ragdolling(mapper))
            {
                if (cache.enableA1)
                {
                    Animator a1Anim = a1(mapper);
                    if (a1Anim) a1Anim.enabled = true;
                }
                oneFrameAnimatorLeeWay(mapper) = true;
            }
            anim2.enabled = false;

            // The IK lookup also runs once per mapper. It finds the component named
            // InverseKinematics on a2's parent, or none when a2's object is named loader.
            if (!cache.ikChecked)
            {
                cache.ikChecked = true;
                cache.ik = anim2.transform.parent ? anim2.transform.parent.GetComponent("InverseKinematics") : null;
                if (anim2.name == "loader") cache.ik = null;
            }
            // A destroyed IK component must not be touched.
            if (cache.ik is Behaviour ik && ik) ik.enabled = true;
            // Returning true reports the call as handled, so the prefix skips the original.
            return true;
        }
    }
}
