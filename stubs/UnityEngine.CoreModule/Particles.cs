// Stand-in for Unity's particle systems (UnityEngine.ParticleSystemModule), which can't be had here: a system that
// holds its particles (position, colour, custom data) up to maxParticles, and its culling mode.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum ParticleSystemCullingMode { Automatic = 0, Pause = 2, AlwaysSimulate = 3 }

    public enum ParticleSystemCustomData { Custom1 }

    public partial class ParticleSystem : Component
    {
        private readonly List<Particle> particles = new List<Particle>();
        private readonly List<Vector4>[] customData = { new List<Vector4>() };
        private ParticleSystemCullingMode cullingMode = ParticleSystemCullingMode.Automatic;
        private readonly int maxParticles = 1000;

        public MainModule main => new MainModule(this);
        public int particleCount => particles.Count;

        public partial struct MainModule
        {
            private readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) => this.system = system;
            public ParticleSystemCullingMode cullingMode { get => system.cullingMode; set => system.cullingMode = value; }
        }

        public partial struct EmitParams
        {
            public Vector3 position { get; set; }
            public Color32 startColor { get; set; }
            public bool applyShapeToPosition { get; set; }
        }

        public partial struct Particle
        {
            public Vector3 position { get; set; }
            public Color32 startColor { get; set; }
        }

        // New particles go after the live ones, with zeroed custom data; none past maxParticles.
        public void Emit(EmitParams emitParams, int count)
        {
            for (int i = 0; i < count && particles.Count < maxParticles; i++)
            {
                particles.Add(new Particle { position = emitParams.position, startColor = emitParams.startColor });
                foreach (var data in customData) data.Add(default);
            }
        }

        public int GetParticles(Particle[] buffer)
        {
            int n = System.Math.Min(buffer.Length, particles.Count);
            particles.CopyTo(0, buffer, 0, n);
            return n;
        }

        // One entry per live particle, in particle order.
        public int GetCustomParticleData(List<Vector4> data, ParticleSystemCustomData stream)
        {
            data.Clear();
            data.AddRange(customData[(int)stream]);
            return data.Count;
        }

        // Entries past the live particles are ignored; particles past the list's end keep theirs.
        public void SetCustomParticleData(List<Vector4> data, ParticleSystemCustomData stream)
        {
            var own = customData[(int)stream];
            for (int i = 0; i < own.Count && i < data.Count; i++) own[i] = data[i];
        }
    }
}
