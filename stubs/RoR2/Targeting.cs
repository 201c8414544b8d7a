// Stand-in for the game's target searches (RoR2), which can't be had here: hurt boxes and bodies, BullseyeSearch with
// its line-of-sight and visibility filters, and the homing missile's target search.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace RoR2
{
    public enum VisibilityLevel { Cloaked = 1, Visible = 3 }

    public partial struct LayerIndex
    {
        public int intVal;
        public LayerMask mask => 1 << intVal;
        // The layer the level's geometry sits on.
        public static readonly LayerIndex world = new LayerIndex { intVal = 11 };
    }

    public partial class HealthComponent : MonoBehaviour { }

    // A part of a body that can be targeted and hit.
    public partial class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        private void OnEnable() => InstanceTracker.Add(this);
        private void OnDisable() => InstanceTracker.Remove(this);
    }

    public partial class CharacterBody : MonoBehaviour
    {
        public bool hasCloakBuff;

        // A cloaked body is seen as cloaked by everyone but itself.
        public VisibilityLevel GetVisibilityLevel(CharacterBody observer) =>
            hasCloakBuff && observer != this ? VisibilityLevel.Cloaked : VisibilityLevel.Visible;
    }

    public partial class BullseyeSearch
    {
        public struct CandidateInfo
        {
            public HurtBox hurtBox;
            public Vector3 position;
            public float distanceSqr;
        }

        public Vector3 searchOrigin;
        public float maxDistanceFilter = float.PositiveInfinity;
        public bool filterByLoS = true;
        public QueryTriggerInteraction queryTriggerInteraction;
        public CharacterBody viewer;
        private IEnumerable<CandidateInfo> candidatesEnumerable;

        // Every live hurt box within range, nearest first.
        public void RefreshCandidates()
        {
            var maxDistanceSqr = maxDistanceFilter * maxDistanceFilter;
            candidatesEnumerable = InstanceTracker.GetInstancesList<HurtBox>()
                .Where(hurtBox => hurtBox)
                .Select(hurtBox => new CandidateInfo
                {
                    hurtBox = hurtBox,
                    position = hurtBox.transform.position,
                    distanceSqr = (hurtBox.transform.position - searchOrigin).sqrMagnitude,
                })
                .Where(candidate => candidate.distanceSqr <= maxDistanceSqr)
                .OrderBy(candidate => candidate.distanceSqr)
                .ToList();
        }

        // The candidates in order, less those the world hides from the origin and those the viewer can't see.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<HurtBox> GetResults()
        {
            var results = new List<HurtBox>();
            foreach (var candidate in candidatesEnumerable ?? Enumerable.Empty<CandidateInfo>())
            {
                var direction = candidate.position - searchOrigin;
                if (filterByLoS && Physics.Raycast(searchOrigin, direction, direction.magnitude, LayerIndex.world.mask, queryTriggerInteraction))
                    continue;
                if (viewer)
                {
                    var body = candidate.hurtBox.healthComponent.GetComponent<CharacterBody>();
                    if (body && body.GetVisibilityLevel(viewer) < VisibilityLevel.Visible) continue;
                }
                results.Add(candidate.hurtBox);
            }
            return results;
        }
    }
}

namespace RoR2.Projectile
{
    // A homing missile: every physics step it looks for the nearest target it can see.
    public partial class MissileController : MonoBehaviour
    {
        public float maxSeekDistance = 40f;
        public Transform target;
        private readonly BullseyeSearch search = new BullseyeSearch();

        private void FixedUpdate() => target = FindTarget();

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Transform FindTarget()
        {
            search.searchOrigin = transform.position;
            search.maxDistanceFilter = maxSeekDistance;
            search.RefreshCandidates();
            var hurtBox = search.GetResults().FirstOrDefault();
            return hurtBox ? hurtBox.transform : null;
        }
    }
}
