// Stand-in for the game's effect spawning (RoR2.EffectManager, EffectData, EffectIndex), which can't be had here.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum EffectIndex { Invalid = -1 }

    // What an effect is spawned with.
    public partial class EffectData
    {
        public Vector3 origin;
        public Vector3 start;
        public GameObject rootObject;
        public uint genericUInt;
        public float scale;
        public Quaternion rotation;
        public Color32 color;
    }

    public static partial class EffectManager
    {
        // Effect instances played in this process, and effect messages the server sent to its clients.
        public static int effectsPlayed { get; private set; }
        public static int messagesSent { get; private set; }

        // A transmitted effect on the server goes to every client, the host's own included, which plays it as it
        // arrives; any other effect is played here at once.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnEffect(EffectIndex effectIndex, EffectData effectData, bool transmit)
        {
            if (effectIndex == EffectIndex.Invalid || effectData == null) return;
            if (transmit && NetworkServer.active)
            {
                messagesSent++;
                SpawnEffect(effectIndex, effectData, false);
                return;
            }
            effectsPlayed++;
        }
    }
}
