// Stand-in for the game's damage numbers (RoR2), which can't be had here: teams, damage colours, and the manager that
// shows each number as one particle of its particle system.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Player = 1, Monster = 2 }

    public enum DamageColorIndex : byte { Default, Heal, Bleed = 3, Count = 7 }

    public static partial class DamageColor
    {
        private static readonly Color[] colors =
        {
            Color.white, new Color(0.4f, 0.8f, 0.2f), new Color(1f, 0.9f, 0.4f), new Color(0.6f, 0.1f, 0.1f),
            new Color(0.2f, 1f, 0.4f), new Color(0.7f, 0.9f, 0.3f), new Color(0.8f, 0.8f, 0.8f),
        };

        public static Color FindColor(DamageColorIndex colorIndex) =>
            colorIndex < DamageColorIndex.Count ? colors[(int)colorIndex] : Color.white;
    }

    // Each number is a particle; its Custom1 data (x = 1, y = 0, z = amount, w = 1 for a crit) is what the number's
    // shader draws.
    public partial class DamageNumberManager : MonoBehaviour
    {
        private ParticleSystem ps;
        private readonly List<Vector4> customData = new List<Vector4>();

        private void Awake() => ps = GetComponent<ParticleSystem>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnDamageNumber(float amount, Vector3 position, bool crit, TeamIndex teamIndex, DamageColorIndex damageColorIndex)
        {
            Color color = DamageColor.FindColor(damageColorIndex);
            Color tint = Color.white;
            if (teamIndex == TeamIndex.None) tint = Color.gray;
            else if (teamIndex == TeamIndex.Monster) tint = new Color(0.5568628f, 0.29411766f, 0.6039216f);
            ps.Emit(new ParticleSystem.EmitParams { position = position, startColor = color * tint, applyShapeToPosition = true }, 1);
            ps.GetCustomParticleData(customData, ParticleSystemCustomData.Custom1);
            customData[customData.Count - 1] = new Vector4(1f, 0f, amount, crit ? 1f : 0f);
            ps.SetCustomParticleData(customData, ParticleSystemCustomData.Custom1);
        }
    }
}
