// Stand-in for Unity's physics (UnityEngine.PhysicsModule), which can't be had here: rigidbodies as plain state, and
// box colliders that Physics.Raycast really hits.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum RigidbodyInterpolation { None, Interpolate }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public partial struct LayerMask
    {
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };
    }

    public partial class Rigidbody : Component
    {
        /// <summary>
        /// A constant here, unlike Unity, where each body has its own settable sleepThreshold with
        /// this value as its default.
        /// </summary>
        public const float sleepThreshold = 0.005f;
        public RigidbodyInterpolation interpolation { get; set; }
        public bool isKinematic { get; set; }
        public bool detectCollisions { get; set; } = true;
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        // The body and its transform are one pose here.
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        // At rest when its kinetic energy per unit mass is under the threshold.
        public bool IsSleeping() => isKinematic || 0.5f * (velocity.sqrMagnitude + angularVelocity.sqrMagnitude) < sleepThreshold;
    }

    public partial class Collider : Component
    {
        private static readonly List<Collider> all = new List<Collider>();
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Collider() => all.Add(this);

        internal static IEnumerable<Collider> Live()
        {
            all.RemoveAll(c => !c);
            return all.ToArray();
        }

        // Distance along a normalized ray to this collider's surface, or null when missed; a ray starting inside hits at 0.
        internal virtual float? Intersect(Vector3 origin, Vector3 direction) => null;
    }

    public partial class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override float? Intersect(Vector3 origin, Vector3 direction)
        {
            // The box takes only the object's position and local scale and is never rotated,
            // unlike Unity, whose box collider follows the object's rotation and its parents'
            // scale as well; a ray starting inside hits here at 0, where Unity's Raycast misses
            // that collider.
            Vector3 c = transform.position + center, s = transform.localScale;
            float[] o = { origin.x - c.x, origin.y - c.y, origin.z - c.z }, d = { direction.x, direction.y, direction.z };
            float[] half = { size.x * s.x / 2f, size.y * s.y / 2f, size.z * s.z / 2f };
            float near = 0f, far = float.MaxValue;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-8f)
                {
                    if (Math.Abs(o[i]) > half[i]) return null;
                    continue;
                }
                float t1 = (-half[i] - o[i]) / d[i], t2 = (half[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return null;
            }
            return near;
        }
    }

    public static partial class Physics
    {
        public static bool queriesHitTriggers { get; set; } = true;

        // Whether the ray meets an enabled collider on an active object in the mask within maxDistance.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            var normal = direction.normalized;
            if (normal == Vector3.zero) return false;
            bool hitTriggers = queryTriggerInteraction == QueryTriggerInteraction.Collide ||
                queryTriggerInteraction == QueryTriggerInteraction.UseGlobal && queriesHitTriggers;
            foreach (var collider in Collider.Live())
            {
                if (!collider.enabled || !collider.gameObject.activeInHierarchy) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0 || collider.isTrigger && !hitTriggers) continue;
                var distance = collider.Intersect(origin, normal);
                if (distance != null && distance.Value <= maxDistance) return true;
            }
            return false;
        }
    }

    public partial class Component
    {
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }
    }

    public partial class Transform
    {
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }
    }
}
