using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace RiskOfFrames
{
    /// <summary>
    /// Two corpse-side waste sources.
    ///
    /// 1. A corpse whose death animation has finished (the animator reaches its last
    ///    frame) looks exactly the same frozen, so it is. The detector checks the clip's
    ///    own loop flag and normalized time, so looping poses are left moving. Corpses
    ///    without a running Animator are ragdolls: once their bones have come to rest,
    ///    the rigidbodies are made kinematic and the colliders disabled.
    /// 2. Vanilla only starts dissolving corpses once they are off screen. When there are
    ///    more corpses than the limit, the oldest ones are dissolved here as well.
    /// </summary>
    internal sealed class CorpseOptimizer : Feature
    {
        public override string Name => "Corpse Cleanup";

        public override string Description =>
            "Freeze corpses whose death animation has finished (looks identical), and when there " +
            "are more corpses than the game's corpse limit, fade out the oldest ones even if they " +
            "are on screen (vanilla only removes off-screen ones, so big fights pile up corpses forever).";

        private ConfigEntry<bool> enforceLimit;
        private ConfigEntry<float> freezeDelay;

        private sealed class Tracked
        {
            public Corpse corpse;
            public float bornAt;
            public bool done;
            public Rigidbody[] bones;            // lazily resolved when the settle check starts
            public Collider[] colliders;
        }

        private static CorpseOptimizer instance;
        private int scanIndex;
        private readonly List<Tracked> frozenRagdolls = new List<Tracked>();
        private readonly List<Tracked> tracked = new List<Tracked>();
        private readonly List<Corpse> dissolving = new List<Corpse>();
        private readonly List<Animator> frozenByUs = new List<Animator>();

        // Access to Corpse's own bookkeeping, so we obey its limit rather than fight it.
        private static readonly AccessTools.FieldRef<List<Corpse>> instancesList =
            AccessTools.StaticFieldRefAccess<List<Corpse>>(AccessTools.Field(typeof(Corpse), "instancesList"));
        private static readonly AccessTools.FieldRef<int> maxCorpses =
            AccessTools.StaticFieldRefAccess<int>(AccessTools.Field(typeof(Corpse), "maxCorpses"));
        private static readonly AccessTools.FieldRef<Corpse.DisposalMode> disposalMode =
            AccessTools.StaticFieldRefAccess<Corpse.DisposalMode>(AccessTools.Field(typeof(Corpse), "disposalMode"));
        private static readonly System.Action<Corpse> grabDitherController =
            AccessTools.MethodDelegate<System.Action<Corpse>>(AccessTools.Method(typeof(Corpse), "GrabDitherController"));

        protected override void BindExtra(ConfigFile config)
        {
            enforceLimit = config.Bind(Name, "Enforce Limit On Screen", true,
                "Fade out the oldest corpses once there are more than the game's corpse limit " +
                "(Settings > Gameplay), even when they are visible.");
            freezeDelay = config.Bind(Name, "Freeze After Seconds", 3f, new ConfigDescription(
                "How long after death to check whether the death animation is finished.",
                new AcceptableValueRange<float>(1f, 30f)));
        }

        public override void Install(Harmony harmony)
        {
            instance = this;

            // OnEnable, not Die: every corpse that becomes active is tracked.
            harmony.Patch(AccessTools.Method(typeof(Corpse), "OnEnable"),
                postfix: new HarmonyMethod(typeof(CorpseOptimizer), nameof(CorpseEnabled)));
        }

        private static void CorpseEnabled(Corpse __instance)
        {
            if (instance == null || !instance.Enabled || !__instance) return;
            instance.tracked.Add(new Tracked { corpse = __instance, bornAt = Time.time });
        }

        public override void Update()
        {
            FreezeFinishedDeathAnimations();
            EnforceLimit();
        }

        private void FreezeFinishedDeathAnimations()
        {
            // Every 300 frames, entries whose corpse or Animator was destroyed are dropped, so that
            // these lists do not grow without bound.
            if (Time.frameCount % 300 == 0)
            {
                frozenRagdolls.RemoveAll(f => !f.corpse);
                frozenByUs.RemoveAll(a => !a);
            }

            // At most eight entries are examined per frame, so the cost of this scan stays flat
            // however many corpses are tracked.
            int budget = System.Math.Min(8, tracked.Count);
            for (int i = 0; i < budget && tracked.Count > 0; i++)
            {
                // scanIndex carries over between frames and wraps here, so every entry is reached
                // in turn. RemoveAt leaves the index pointing at the next entry, so it is not
                // advanced for removed ones.
                if (scanIndex >= tracked.Count) scanIndex = 0;
                Tracked tr = tracked[scanIndex];
                if (!tr.corpse || tr.done) { tracked.RemoveAt(scanIndex); continue; }
                scanIndex++;

                float age = Time.time - tr.bornAt;
                if (age < freezeDelay.Value) continue;

                Animator anim = tr.corpse.GetComponent<Animator>();
                // When there is no running Animator the body is treated as a ragdoll.
                if (!anim || !anim.enabled || !anim.isActiveAndEnabled)
                {
                    tr.done = SettleRagdoll(tr, age);
                    continue;
                }

                // During a transition, the current state info would describe a state that is being
                // left, so no freeze is attempted.
                if (!anim.IsInTransition(0))
                {
                    AnimatorStateInfo state = anim.GetCurrentAnimatorStateInfo(0);
                    // A looping clip never ends, so it is never frozen here. A normalizedTime of 1
                    // or more means a one-shot clip has played to its last frame.
                    if (!state.loop && state.normalizedTime >= 1f)
                    {
                        anim.enabled = false;
                        // The Animator is recorded so that OnDisabled re-enables only the
                        // Animators this feature switched off.
                        frozenByUs.Add(anim);
                        tr.done = true;
                        continue;
                    }
                }

                // Bodies are given up after 15 seconds past the delay. With the default delay of
                // 3, that is 18 seconds after the corpse was enabled.
                if (age > freezeDelay.Value + 15f) tr.done = true;   // long animation, give up
            }
        }

        // Ragdoll corpses that never froze on their own. A bone usually comes to rest after a few
        // frames, but a body that keeps rolling is watched over a longer window, with the speed
        // limits loosening as time goes on. Sleeping and kinematic bones count as settled.
        private bool SettleRagdoll(Tracked t, float age)
        {
            // Bones and colliders are looked up once, on the first settle check, and the arrays
            // are reused after that.
            if (t.bones == null)
            {
                RagdollController rag = t.corpse.GetComponent<RagdollController>();
                // Without a RagdollController there is nothing to settle, and returning true stops
                // the tracking.
                if (!rag || rag.bones == null) return true;
                var rbs = new List<Rigidbody>();
                var cols = new List<Collider>();
                foreach (Transform b in rag.bones)
                {
                    if (!b) continue;
                    Rigidbody rb = b.GetComponent<Rigidbody>();
                    if (rb) rbs.Add(rb);
                    Collider col = b.GetComponent<Collider>();
                    if (col) cols.Add(col);
                }
                t.bones = rbs.ToArray();
                t.colliders = cols.ToArray();
            }

            float settle = age - freezeDelay.Value;
            // Squared limits are used. For 0 to 5 seconds past the delay, bodies must be under 0.3
            // m/s and 0.5 rad/s. From 5 to 8 seconds the limits are 1.5 and 2. After 8 seconds
            // only a 3 m/s limit applies.
            float limitVelSq = settle > 8f ? 9f : settle > 5f ? 2.25f : 0.09f;
            float limitAngVelSq = settle > 8f ? float.MaxValue : settle > 5f ? 4f : 0.25f;
            foreach (Rigidbody rb in t.bones)
            {
                if (!rb || rb.isKinematic || rb.IsSleeping()) continue;
                if (rb.velocity.sqrMagnitude > limitVelSq || rb.angularVelocity.sqrMagnitude > limitAngVelSq)
                    return age > freezeDelay.Value + 20f;
            }

            foreach (Rigidbody rb in t.bones)
            {
                if (!rb) continue;
                // Interpolation is turned off, and OnDisabled restores it as Interpolate.
                rb.interpolation = RigidbodyInterpolation.None;
                rb.isKinematic = true;
            }
            foreach (Collider col in t.colliders)
                if (col) col.enabled = false;

            frozenRagdolls.Add(t);
            RofStats.RagdollsSettled++;
            return true;
        }

        private void EnforceLimit()
        {
            // Corpses dissolved by this feature are advanced here every frame, before new ones are
            // picked.
            for (int i = dissolving.Count - 1; i >= 0; i--)
            {
                Corpse c = dissolving[i];
                if (!c) { dissolving.RemoveAt(i); continue; }
                c.UpdateDissolve();
            }

            // Only the OutOfSight disposal mode is handled. In any other mode, the game's own rule
            // is left alone.
            if (!enforceLimit.Value || disposalMode.Invoke() != Corpse.DisposalMode.OutOfSight) return;
            List<Corpse> instances = instancesList.Invoke();
            int max = maxCorpses.Invoke();
            if (max < 0 || instances == null) return;

            // Corpses already fading, by this feature or by the game, count as removed. For example,
            // with 30 instances, 4 dissolving and a limit of 20, six more are picked.
            int tooMany = instances.Count - max;
            foreach (Corpse c in instances)
                if (c && c.dissolve) tooMany--;
            // The scan walks instancesList from the start, which is taken to be the oldest end.
            for (int i = 0; i < instances.Count && tooMany > 0; i++)
            {
                Corpse c = instances[i];
                if (!c || c.dissolve) continue;
                // The dither controller is fetched before dissolve is set, which is what the
                // game's own dissolve start does.
                grabDitherController(c);
                c.dissolve = true;              // puts it under UpdateDissolve
                // Setting lifeTime to dissolveTime starts the fade from full visibility.
                c.lifeTime = Corpse.dissolveTime;
                dissolving.Add(c);
                tooMany--;
            }
        }

        protected override void OnDisabled()
        {
            foreach (Animator anim in frozenByUs)
                if (anim) anim.enabled = true;
            frozenByUs.Clear();

            foreach (Tracked t in frozenRagdolls)
            {
                if (!t.corpse) continue;
                foreach (Collider col in t.colliders)
                    if (col) col.enabled = true;
                foreach (Rigidbody rb in t.bones)
                {
                    if (!rb) continue;
                    rb.isKinematic = false;
                    rb.interpolation = RigidbodyInterpolation.Interpolate;
                }
            }
            frozenRagdolls.Clear();

            tracked.Clear();
            foreach (Corpse c in dissolving)
            {
                if (!c) continue;
                // With lifeTime at zero, one UpdateDissolve call finishes the fade at once. Bodies
                // are not left half faded.
                c.lifeTime = 0f;
                c.UpdateDissolve();
            }
            dissolving.Clear();
        }
    }
}
