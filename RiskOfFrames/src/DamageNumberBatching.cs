/*
 * Intercepts each DamageNumberManager.SpawnDamageNumber call, queues its arguments and skips the
 * original, then emits the whole queue in LateUpdate. Flush splits the queue into runs of
 * consecutive entries that share a manager and passes each run to FlushBatch. FlushBatch emits one
 * particle per entry, reads the Custom1 particle data once, writes the amount and crit flag into
 * the slots of the new particles, and writes the list back. The queue is the only state shared
 * between the prefix and the flush.
 */
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace RiskOfFrames
{
    /// <summary>
    /// Spawning a damage number one at a time re-copies the custom particle data of every
    /// live number. Spawns are collected instead and emitted in LateUpdate, per manager,
    /// with the custom particle data read and written back once per batch. Positions,
    /// colours and the number data stay the same.
    /// </summary>
    internal sealed class DamageNumberBatching : Feature
    {
        public override string Name => "Batch Damage Numbers";
        public override string Description =>
            "Spawn all of a frame's damage numbers in one pass instead of re-copying every number " +
            "on screen for each new one. Looks identical.";

        /// <summary>
        /// Arguments of one intercepted spawn, kept until the next flush.
        /// </summary>
        private struct Pending
        {
            public DamageNumberManager manager;
            public float amount;
            public Vector3 position;
            public bool crit;
            public TeamIndex teamIndex;
            public DamageColorIndex colorIndex;
        }

        private static DamageNumberBatching instance;
        private readonly List<Pending> pending = new List<Pending>(256);
        /// <summary>
        /// Reused Custom1 buffer, so a batch does not allocate a new list.
        /// </summary>
        private readonly List<Vector4> customData = new List<Vector4>(1024);

        private static readonly AccessTools.FieldRef<DamageNumberManager, ParticleSystem> psRef =
            AccessTools.FieldRefAccess<DamageNumberManager, ParticleSystem>("ps");

        public override void Install(Harmony harmony)
        {
            instance = this;
            harmony.Patch(AccessTools.Method(typeof(DamageNumberManager), nameof(DamageNumberManager.SpawnDamageNumber)),
                prefix: new HarmonyMethod(typeof(DamageNumberBatching), nameof(SpawnPrefix)));
        }

        /// <summary>
        /// Harmony binds these parameters by name to SpawnDamageNumber's own. Returning false skips
        /// the original, so while the feature is on the spawn happens only through the queue. The
        /// original runs when the feature is off or the manager is destroyed.
        /// </summary>
        private static bool SpawnPrefix(DamageNumberManager __instance, float amount, Vector3 position,
                                        bool crit, TeamIndex teamIndex, DamageColorIndex damageColorIndex)
        {
            if (instance == null || !instance.Enabled || !__instance) return true;
            instance.pending.Add(new Pending
            {
                manager = __instance, amount = amount, position = position,
                crit = crit, teamIndex = teamIndex, colorIndex = damageColorIndex
            });
            return false;
        }

        public override void LateUpdate() => Flush();
        /// <summary>
        /// Anything still queued is emitted here, because once the feature is off the prefix lets
        /// spawns through and nothing would drain the queue.
        /// </summary>
        protected override void OnDisabled() => Flush();

        private void Flush()
        {
            int count = pending.Count;
            if (count == 0) return;

            // Only consecutive entries with the same manager form one batch, so spawns that
            // alternate between managers A, B, A produce three batches.
            int start = 0;
            while (start < count)
            {
                DamageNumberManager manager = pending[start].manager;
                int end = start;
                while (end < count && pending[end].manager == manager) end++;
                FlushBatch(manager, start, end);
                start = end;
            }

            pending.Clear();
        }

        private void FlushBatch(DamageNumberManager manager, int start, int end)
        {
            // With no manager or particle system, the run emits nothing, and its entries are still
            // dropped by the Clear in Flush.
            ParticleSystem ps = manager ? psRef(manager) : null;
            if (!ps) return;

            // Comparing the particle count before and after emitting gives how many particles this
            // batch actually added, which can be fewer than the run length.
            int beforeCount = ps.particleCount;
            for (int i = start; i < end; i++)
            {
                Pending p = pending[i];
                Color color = DamageColor.FindColor(p.colorIndex);
                Color other = Color.white;
                switch (p.teamIndex)
                {
                    case TeamIndex.None: other = Color.gray; break;
                    case TeamIndex.Monster: other = new Color(0.5568628f, 0.29411766f, 0.6039216f); break;
                }

                // The start colour is the damage colour multiplied by the team tint.
                // applyShapeToPosition lets the system's shape module offset the given position.
                ps.Emit(new ParticleSystem.EmitParams
                {
                    position = p.position,
                    startColor = (Color32)(color * other),
                    applyShapeToPosition = true
                }, 1);
            }

            int emitted = ps.particleCount - beforeCount;
            if (emitted <= 0) return;

            ps.GetCustomParticleData(customData, ParticleSystemCustomData.Custom1);
            // The new particles are taken to be the last entries of the list. With 10 entries and
            // 3 emitted, newest is 7, and slots 7, 8 and 9 receive the run's first three queued
            // entries. The guard stops negative indexes.
            int newest = customData.Count - emitted;
            for (int i = 0; i < emitted && newest + i >= 0; i++)
            {
                Pending p = pending[start + i];
                // x and y are set to 1 and 0, z holds the damage amount, and w is 1 for a crit and
                // 0 otherwise.
                customData[newest + i] = new Vector4(1f, 0f, p.amount, p.crit ? 1f : 0f);
            }
            ps.SetCustomParticleData(customData, ParticleSystemCustomData.Custom1);
        }
    }
}
