/*
 * Drops an EffectManager.SpawnEffect call when an identical call has already gone through in the
 * same frame. Each call is reduced to a Key. The Key holds the effect index, the origin and start
 * positions rounded down to half-unit cells, the root object's instance ID, the generic value,
 * scale, rotation, colour and whether the spawn is sent over the network. The prefix keeps a
 * static set of keys and empties it on the first call of each new frame. When a key is already in
 * the set, the original is skipped and a counter is bumped.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfFrames
{
    /// <summary>
    /// Skip a spawn when the exact same effect (same index, same position to the nearest
    /// half unit, same parameters) was already spawned this frame. Effects only: nothing
    /// here can change damage or gameplay.
    /// </summary>
    internal sealed class MergeDuplicateEffects : Feature
    {
        public override string Name => "Merge Duplicate Effects";
        public override string Description =>
            "When the exact same visual effect is spawned at the same spot several times in one " +
            "frame, spawn it once. Effects only, never damage or gameplay.";

        private static MergeDuplicateEffects instance;
        /// <summary>
        /// Static because the Harmony prefix is static. It holds only keys from the frame stored in
        /// frame.
        /// </summary>
        private static readonly HashSet<Key> seen = new HashSet<Key>();
        private static int frame = -1;

        private readonly struct Key : IEquatable<Key>
        {
            private readonly int effect;
            private readonly int x, y, z;       // origin, half-unit cells
            private readonly int sx, sy, sz;    // start position, half-unit cells
            private readonly int root;
            private readonly uint generic;
            private readonly float scale;
            private readonly Quaternion rotation;
            private readonly Color32 color;
            private readonly bool send;

            public Key(EffectIndex index, EffectData data, bool send)
            {
                this.send = send;
                effect = (int)index;
                x = Cell(data.origin.x); y = Cell(data.origin.y); z = Cell(data.origin.z);
                sx = Cell(data.start.x); sy = Cell(data.start.y); sz = Cell(data.start.z);
                // Zero stands for no root object.
                root = data.rootObject ? data.rootObject.GetInstanceID() : 0;
                generic = data.genericUInt;
                scale = data.scale; rotation = data.rotation; color = data.color;
            }

            /// <summary>
            /// Doubles the coordinate and floors it: 1.3 and 1.49 both give 2, 1.5 gives 3, and
            /// -0.2 gives -1. Points in the same half-unit cell therefore compare equal.
            /// </summary>
            private static int Cell(float v) => Mathf.FloorToInt(v * 2f);

            public bool Equals(Key o)
                => send == o.send && effect == o.effect
                && x == o.x && y == o.y && z == o.z
                && sx == o.sx && sy == o.sy && sz == o.sz
                && root == o.root && generic == o.generic
                && scale == o.scale && rotation.Equals(o.rotation) && color.Equals(o.color);

            public override bool Equals(object obj) => obj is Key k && Equals(k);

            /// <summary>
            /// Scale, rotation and colour are left out of the hash. Keys that differ only in those
            /// share a bucket but still compare unequal in Equals.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    int h = effect;
                    h = h * 397 ^ x; h = h * 397 ^ y; h = h * 397 ^ z;
                    h = h * 397 ^ sx; h = h * 397 ^ sy; h = h * 397 ^ sz;
                    h = h * 397 ^ root; h = h * 397 ^ (int)generic;
                    // The send flag takes the low bit, which keeps a sent spawn and an unsent
                    // spawn of the same effect apart.
                    h = h * 2 + (send ? 1 : 0);
                    return h;
                }
            }
        }

        public override void Install(Harmony harmony)
        {
            instance = this;
            harmony.Patch(
                AccessTools.Method(typeof(EffectManager), nameof(EffectManager.SpawnEffect),
                    new[] { typeof(EffectIndex), typeof(EffectData), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(MergeDuplicateEffects), nameof(SpawnEffectPrefix)));
        }

        private static bool SpawnEffectPrefix(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            if (instance == null || !instance.Enabled || effectData == null || effectIndex == EffectIndex.Invalid)
                return true;

            // The set is reset on the first spawn of a new frame, not at a fixed point in every
            // frame.
            if (frame != Time.frameCount)
            {
                frame = Time.frameCount;
                seen.Clear();
            }

            // Transmission counts only while this is the server, so a transmit request made off
            // the server gives the same key as a local spawn.
            bool send = transmit && NetworkServer.active;
            // HashSet.Add returns false for a key that is already present, which marks a
            // duplicate. Returning false from the prefix then skips the spawn.
            if (!seen.Add(new Key(effectIndex, effectData, send)))
            {
                if (send) RofStats.EffectSendsMerged++; else RofStats.EffectsMerged++;
                return false;
            }
            return true;
        }
    }
}
