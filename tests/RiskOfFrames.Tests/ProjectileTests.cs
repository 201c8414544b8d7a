/*
 * Builds projectiles, ghosts, targets and missiles as GameObjects, steps frames long enough to
 * hold several physics steps, and counts how many times the game's own methods really run. A
 * Harmony postfix records each run in a static dictionary keyed by method and instance, so each
 * object is counted on its own. The constructor puts that postfix on four methods. Dispose removes
 * it, destroys every object made through Make, and restores the server's connections and network
 * flags captured when the instance was built. Host and NetworkServer.Reset give each test the
 * network role it needs before its objects start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using RoR2;
using RoR2.Networking;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RiskOfFrames.Tests
{
    // Projectile Per-Frame Updates, Faster Target Searches and Lean Projectile Physics, driven as the game drives them:
    // projectiles, ghosts, missiles and searches of the stand-in game over frames with several physics steps each.
    [Collection("game")]
    public sealed class ProjectileTests : IDisposable
    {
        private static readonly MethodInfo GhostFixedUpdate = AccessTools.Method(typeof(ProjectileGhostController), "FixedUpdate");
        private static readonly MethodInfo NetworkFixedUpdate = AccessTools.Method(typeof(ProjectileNetworkTransform), "MyFixedUpdate");
        private static readonly MethodInfo FindTarget = AccessTools.Method(typeof(MissileController), "FindTarget");
        /// <summary>
        /// Only this Raycast overload is counted; raycasts through any other overload are not seen.
        /// </summary>
        private static readonly MethodInfo Raycast = AccessTools.Method(typeof(Physics), nameof(Physics.Raycast),
            new[] { typeof(Vector3), typeof(Vector3), typeof(float), typeof(int), typeof(QueryTriggerInteraction) });
        /// <summary>
        /// The field is static because Harmony calls the static postfix, and it is shared by every
        /// test instance, which is why the constructor clears it.
        /// </summary>
        private static readonly Dictionary<(MethodBase, object), int> runs = new();
        /// <summary>
        /// With its own id, UnpatchAll(counter.Id) removes only these counting postfixes and leaves
        /// the plugin's patches in place.
        /// </summary>
        private readonly Harmony counter = new Harmony("tests.ProjectileTests");
        private readonly List<GameObject> created = new();
        /// <summary>
        /// These are read when the instance is built, before any test changes them. The connection
        /// list is copied because Reset empties it.
        /// </summary>
        private readonly bool wasServer = NetworkServer.active, wasClient = NetworkClient.active;
        private readonly List<NetworkConnection> connections = NetworkServer.connections.ToList();

        public ProjectileTests()
        {
            runs.Clear();
            foreach (var method in new[] { GhostFixedUpdate, NetworkFixedUpdate, FindTarget, Raycast })
                counter.Patch(method, postfix: new HarmonyMethod(typeof(ProjectileTests), nameof(Count)));
        }

        public void Dispose()
        {
            counter.UnpatchAll(counter.Id);
            foreach (var go in created) UnityEngine.Object.Destroy(go);
            // Reset drops the connections the test added, and the ones present before are then
            // added back.
            NetworkServer.Reset();
            foreach (var conn in connections) NetworkServer.AddConnection(conn);
            NetworkServer.active = wasServer;
            NetworkClient.active = wasClient;
            // Objects passed to Destroy only go at the end of a frame.
            GameFixture.Frames(1);
        }

        // Counts the runs of the original method, not the calls a prefix held back.
        private static void Count(MethodBase __originalMethod, object __instance, bool __runOriginal)
        {
            if (__runOriginal) runs[(__originalMethod, __instance)] = Runs(__originalMethod, __instance) + 1;
        }

        /// <summary>
        /// A method that never ran reads as 0. Static methods such as Physics.Raycast run with a
        /// null instance, which is the default key here.
        /// </summary>
        private static int Runs(MethodBase method, object instance = null) => runs.GetValueOrDefault((method, instance));

        // Runs one frame of the given length and returns how many physics steps it held.
        private static int Frame(float deltaTime = 0.05f)
        {
            float before = Time.fixedTime;
            GameFixture.Frames(1, deltaTime);
            // Steps are counted from the fixed clock. The division is rounded because float time
            // leaves a small remainder.
            return (int)Math.Round((Time.fixedTime - before) / Time.fixedDeltaTime);
        }

        private GameObject Make(string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.position = at;
            created.Add(go);
            return go;
        }

        /// <summary>
        /// The ghost prefab is another made object, so the controller has something to spawn its
        /// ghost from. detectCollisions chooses between a colliding copy and a display-only one.
        /// </summary>
        private ProjectileNetworkTransform Projectile(Vector3 at, bool detectCollisions = true)
        {
            var go = Make("Projectile", at);
            go.AddComponent<Rigidbody>().detectCollisions = detectCollisions;
            go.AddComponent<ProjectileController>().ghostPrefab = Make("GhostPrefab", at);
            return go.AddComponent<ProjectileNetworkTransform>();
        }

        /// <summary>
        /// Connection 0 is the host's own connection and connection 1 a remote client.
        /// </summary>
        private static void Host(bool withRemoteClient)
        {
            NetworkServer.Reset();
            NetworkServer.active = true;
            NetworkServer.AddConnection(new NetworkConnection(0));
            if (withRemoteClient) NetworkServer.AddConnection(new NetworkConnection(1));
        }

        [Fact]
        public void SeveralPhysicsStepsInAFrameGiveOneGhostAndOneNetworkUpdatePerProjectile()
        {
            Host(withRemoteClient: true);
            var projectiles = new[] { Projectile(new Vector3(0f, 50f, 0f)), Projectile(new Vector3(3f, 50f, 0f)) };
            GameFixture.Frames(2);   // projectiles start and spawn their ghosts, which start the frame after
            // The move gives the per-frame update a new pose to carry to the ghost and to the
            // network state.
            foreach (var p in projectiles) p.transform.position += new Vector3(0f, 0f, 4f);
            runs.Clear();
            // With more than one step in the frame, running once per step would count above 1.
            Assert.True(Frame() > 1);
            foreach (var p in projectiles)
            {
                var ghost = p.GetComponent<ProjectileController>().ghost;
                Assert.Equal(1, Runs(GhostFixedUpdate, ghost));
                Assert.Equal(1, Runs(NetworkFixedUpdate, p));
                // A single run still leaves both the ghost and the server pose at the projectile's
                // final position.
                Assert.Equal(p.transform.position, ghost.transform.position);
                Assert.Equal(p.transform.position, p.serverPosition);
            }
        }

        [Fact]
        public void AloneOnTheHostTheNetworkUpdateIsSkipped_AClientConnectingLaterResyncsEveryProjectile()
        {
            Host(withRemoteClient: false);
            var projectiles = new[] { Projectile(new Vector3(0f, 60f, 0f)), Projectile(new Vector3(3f, 60f, 0f)) };
            GameFixture.Frames(2);
            foreach (var p in projectiles) p.transform.position += new Vector3(0f, 0f, 4f);
            Assert.True(Frame() > 1);
            // With no remote client the network update never runs, so serverPosition stays behind
            // the moved projectile.
            Assert.All(projectiles, p => Assert.Equal(0, Runs(NetworkFixedUpdate, p)));
            Assert.All(projectiles, p => Assert.NotEqual(p.transform.position, p.serverPosition));

            // A client connecting triggers a resync that catches every projectile's server pose up
            // at once.
            NetworkManagerSystem.OnServerConnect(new NetworkConnection(1));
            Assert.All(projectiles, p => Assert.Equal(p.transform.position, p.serverPosition));
        }

        [Theory]
        [InlineData(false)]   // display only: the pose is set once, in LateUpdate
        [InlineData(true)]    // colliding copy: its own update every physics step
        public void ClientCopiesGetTheReceivedPose(bool detectCollisions)
        {
            NetworkServer.Reset();
            NetworkClient.active = true;
            var p = Projectile(new Vector3(0f, 70f, 0f), detectCollisions);
            GameFixture.Frames(2);
            var pose = (new Vector3(1f, 71f, 2f), new Quaternion(0f, 0.6f, 0f, 0.8f));
            // The pose is applied as if it had been received from the server.
            p.OnDeserialize(pose.Item1, pose.Item2);
            runs.Clear();
            int steps = Frame();
            // A colliding copy runs its network update on every step, while a display-only copy
            // never does.
            Assert.Equal(detectCollisions ? steps : 0, Runs(NetworkFixedUpdate, p));
            Assert.Equal(pose.Item1, p.transform.position);
            Assert.Equal(pose.Item2, p.transform.rotation);
        }

        [Fact]
        public void SwitchingProjectileUpdatesOffFlushesWhatIsQueued()
        {
            var feature = GameFixture.Feature("Projectile Per-Frame Updates");
            Host(withRemoteClient: true);
            var p = Projectile(new Vector3(0f, 80f, 0f));
            GameFixture.Frames(2);
            var ghost = p.GetComponent<ProjectileController>().ghost;
            p.transform.position += new Vector3(0f, 0f, 4f);
            runs.Clear();
            try
            {
                // a physics step's calls, as the engine makes them
                GhostFixedUpdate.Invoke(ghost, null);
                NetworkFixedUpdate.Invoke(p, new object[] { Time.fixedDeltaTime });
                Assert.Equal(0, Runs(GhostFixedUpdate, ghost) + Runs(NetworkFixedUpdate, p));
                // Switching the feature off runs what was held back once each. After that, each
                // physics step runs the ghost update again, so the count is 1 plus the steps.
                feature.Toggle.Value = false;
                Assert.Equal(1, Runs(GhostFixedUpdate, ghost));
                Assert.Equal(1, Runs(NetworkFixedUpdate, p));
                Assert.Equal(p.transform.position, ghost.transform.position);
                Assert.Equal(p.transform.position, p.serverPosition);
                int steps = Frame();
                Assert.Equal(1 + steps, Runs(GhostFixedUpdate, ghost));
            }
            finally { feature.Toggle.Value = true; }
        }

        private HurtBox Target(Vector3 at, bool cloaked = false)
        {
            var go = Make("Target", at);
            go.AddComponent<CharacterBody>().hasCloakBuff = cloaked;
            var hurtBox = go.AddComponent<HurtBox>();
            hurtBox.healthComponent = go.AddComponent<HealthComponent>();
            return hurtBox;
        }

        private void Blocker(Vector3 at, int layer, bool trigger = false)
        {
            var go = Make("Blocker", at);
            go.layer = layer;
            var box = go.AddComponent<BoxCollider>();
            // The box is small, so it blocks only the ray along the axis it sits on.
            box.size = new Vector3(0.2f, 0.2f, 0.2f);
            box.isTrigger = trigger;
        }

        [Fact]
        public void TargetSearchGivesVanillasResultsInOrder_ReadingTheFirstCostsOnlyTheRaycastsUpToIt()
        {
            var feature = GameFixture.Feature("Faster Target Searches");
            var origin = new Vector3(1000f, 0f, 0f);
            // Five targets lie within 6 m, at distances 1 to 5. The world-layer wall hides the
            // nearest, and the cloaked one at 2 m fails the visibility check. The layer-0 box and
            // the world-layer trigger block nothing, so the targets at 3, 4 and 5 m are visible.
            Target(origin + new Vector3(1f, 0f, 0f));                  // behind a wall
            Blocker(origin + new Vector3(0.5f, 0f, 0f), LayerIndex.world.intVal);
            Target(origin + new Vector3(0f, 2f, 0f), cloaked: true);   // not visible to the viewer
            var expected = new List<HurtBox>
            {
                Target(origin + new Vector3(0f, 0f, 3f)),
                Target(origin + new Vector3(0f, 0f, -4f)),             // behind a box on another layer
                Target(origin + new Vector3(0f, -5f, 0f)),             // behind a trigger, which the search ignores
            };
            Blocker(origin + new Vector3(0f, 0f, -2f), 0);
            Blocker(origin + new Vector3(0f, -2.5f, 0f), LayerIndex.world.intVal, trigger: true);
            var viewer = Make("Viewer", origin).AddComponent<CharacterBody>();
            // Each reading builds a fresh search, so no reading can reuse results left by an
            // earlier one.
            BullseyeSearch Search()
            {
                var search = new BullseyeSearch { searchOrigin = origin, maxDistanceFilter = 6f, viewer = viewer, queryTriggerInteraction = QueryTriggerInteraction.Ignore };
                search.RefreshCandidates();
                return search;
            }
            try
            {
                Assert.Equal(expected, Search().GetResults().ToList());
                Assert.Same(expected[0], Search().GetResults().First());
                // The full listing raycasts all five candidates. Reading only the first stops
                // after the three nearest (1, 2 and 3 m), which makes 5 + 3.
                Assert.Equal(5 + 3, Runs(Raycast));
                feature.Toggle.Value = false;
                Assert.Equal(expected, Search().GetResults().ToList());
                Assert.Same(expected[0], Search().GetResults().First());
                // With the feature off, reading only the first still raycasts all five, which adds
                // 5 + 5.
                Assert.Equal(8 + 5 + 5, Runs(Raycast));
            }
            finally { feature.Toggle.Value = true; }
        }

        [Fact]
        public void MissileWithNothingInRangeRetriesEveryTenthSecond_OneWithATargetSearchesEveryStep_ANewOneAtOnce()
        {
            // The missile is placed far from everything else, so nothing left by another test is
            // within its 10 m.
            var missile = Make("Missile", new Vector3(2000f, 0f, 0f)).AddComponent<MissileController>();
            missile.maxSeekDistance = 10f;
            GameFixture.Frames(1);
            int steps = 0;
            for (int i = 0; i < 30; i++) steps += Frame(1f / 60f);
            Assert.Null(missile.target);
            int searches = Runs(FindTarget, missile);
            // Searches should be one per 0.1 s of stepped time, give or take one. For example, 0.5
            // s of steps gives 4 to 6 searches.
            Assert.InRange(searches, steps * Time.fixedDeltaTime / 0.1f - 1f, steps * Time.fixedDeltaTime / 0.1f + 1f);

            var target = Target(new Vector3(2005f, 0f, 0f));
            // Seven frames of 1/60 s come to about 0.117 s, longer than one 0.1 s retry.
            for (int i = 0; i < 7 && !missile.target; i++) Frame(1f / 60f);
            Assert.Same(target.transform, missile.target);
            searches = Runs(FindTarget, missile);
            steps = Frame(1f / 60f) + Frame(1f / 60f) + Frame(1f / 60f);
            // Once a target is held, every step adds exactly one search.
            Assert.Equal(searches + steps, Runs(FindTarget, missile));

            var second = Make("Missile", new Vector3(2001f, 0f, 0f)).AddComponent<MissileController>();
            second.maxSeekDistance = 10f;
            GameFixture.Frames(1);
            // Frames are stepped until one holds a physics step, so the new missile searches on
            // its first step without waiting for a retry.
            while (Frame(1f / 60f) == 0) { }
            Assert.Same(target.transform, second.target);
        }

        [Theory]
        [InlineData(true, false, true)]    // drawn only through its ghost
        [InlineData(true, true, false)]    // a renderer of its own, in a child switched off for now
        [InlineData(false, false, false)]  // no rigidbody
        public void ProjectileStartSwitchesInterpolationOffOnlyWithARigidbodyAndNoRenderer(bool rigidbody, bool renderer, bool switchedOff)
        {
            var go = Make("Projectile", new Vector3(0f, 90f, 0f));
            if (rigidbody) go.AddComponent<Rigidbody>().interpolation = RigidbodyInterpolation.Interpolate;
            if (renderer)
            {
                var child = new GameObject("Mesh");
                child.transform.SetParent(go.transform);
                child.AddComponent<MeshRenderer>();
                child.SetActive(false);
            }
            go.AddComponent<ProjectileController>();
            // The stat is a running total, so only its change across this start is compared.
            int before = RofStats.ProjectileInterpolationsOff;
            GameFixture.Frames(1);
            Assert.Equal(switchedOff ? 1 : 0, RofStats.ProjectileInterpolationsOff - before);
            // The interpolation setting is only checked when there is a Rigidbody. A renderer,
            // even on a child that is switched off, keeps interpolation on.
            if (rigidbody)
                Assert.Equal(switchedOff ? RigidbodyInterpolation.None : RigidbodyInterpolation.Interpolate, go.GetComponent<Rigidbody>().interpolation);
        }
    }
}
