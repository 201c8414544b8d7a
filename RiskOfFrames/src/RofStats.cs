/*
 * Plain static int fields: each starts at zero per process, nothing in this class resets or reads
 * them, and a bare ++ is not atomic, so tallies raised on several threads at once can come out
 * low.
 */
namespace RiskOfFrames
{
    // Counts of the work the features saved, incremented where each saving happens.
    internal static class RofStats
    {
        public static int RagdollsSettled;
        public static int MissileSearchesSkipped;
        public static int SoundEmittersParked;
        public static int ProjectileInterpolationsOff;
        public static int InventoryRefreshesSkipped;
        public static int EffectSendsMerged;
        public static int EffectsMerged;
        public static int SoundsMerged;
        public static int AnimatorsCulled;
        public static int ItemDisplayAnimatorsCulled;
        public static int ItemDisplayParticlesCulled;
        public static int IkSolvesSkipped;
        public static int ParticleSystemsCulled;
        public static int OverloadSwitches;
        public static int ClientInterpolationsSkipped;
    }
}
