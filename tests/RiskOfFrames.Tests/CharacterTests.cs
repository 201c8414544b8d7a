/*
 * Drives the game's damage numbers, corpses, animator and particle culling, IK and CustomEmotesAPI
 * bone mappers through GameFixture's frames, then checks the state the feature left behind. Each
 * test fetches its feature by name from GameFixture, flips feature.Toggle to check both the
 * feature's effect and the undo, and sets it back on in a finally block, so the next test in the
 * shared "game" collection starts with it on. Objects a test creates are destroyed at its end,
 * often followed by a frame. EmotesLaunchTests instead launches a fresh game folder through Launch
 * and reads that run's output.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Generics.Dynamics;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace RiskOfFrames.Tests
{
    // Damage numbers, corpses, offscreen culling and CustomEmotesAPI, driven as the game drives them.
    [Collection("game")]
    public sealed class CharacterTests
    {
        /// <summary>
        /// Only Hits[1] is a crit, so the first pass of SpawnHits sends exactly that hit to b. Its
        /// amount, 250, reappears in the custom data checked at the end of the damage number test.
        /// </summary>
        private static readonly (float amount, Vector3 position, bool crit, TeamIndex team, DamageColorIndex color)[] Hits =
        {
            (12f, new Vector3(1, 2, 3), false, TeamIndex.Player, DamageColorIndex.Default),
            (250f, new Vector3(-4, 0, 7), true, TeamIndex.Monster, DamageColorIndex.Bleed),
            (3f, new Vector3(0, 9, 0), false, TeamIndex.None, DamageColorIndex.Heal),
        };

        /// <summary>
        /// The ParticleSystem on the same object is where the manager's numbers land, and it is
        /// what Numbers reads back.
        /// </summary>
        private static DamageNumberManager NewManager() =>
            new GameObject("DamageNumberManager", typeof(ParticleSystem), typeof(DamageNumberManager)).GetComponent<DamageNumberManager>();

        /// <summary>
        /// Pairs each live particle's position and start colour with its Custom1 entry by index, so
        /// it relies on there being one custom entry per particle. Comparing two of these lists
        /// also checks the order of emission.
        /// </summary>
        private static List<(Vector3, Color32, Vector4)> Numbers(DamageNumberManager manager)
        {
            var ps = manager.GetComponent<ParticleSystem>();
            var particles = new ParticleSystem.Particle[ps.particleCount];
            var data = new List<Vector4>();
            ps.GetParticles(particles);
            ps.GetCustomParticleData(data, ParticleSystemCustomData.Custom1);
            return particles.Select((p, i) => (p.position, p.startColor, data[i])).ToList();
        }

        // Spawns into two managers, interleaved (b's one between a's): vanilla emits them one by one, the feature at
        // LateUpdate or when switched off.
        private static void SpawnHits(DamageNumberManager a, DamageNumberManager b)
        {
            // Trace: pass 0 sends Hits[0] to a, Hits[1] to b and Hits[2] to a; pass 1 sends all
            // three to a. That gives a five numbers and b one, six in all.
            for (int i = 0; i < 2; i++)
                foreach (var h in Hits)
                    (i == 0 && h.crit ? b : a).SpawnDamageNumber(h.amount, h.position, h.crit, h.team, h.color);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void DamageNumbers_AFramesSpawnsComeOutTogetherPerManager_AsVanillaWould(bool byFrame)
        {
            // The test runs twice: byFrame true lets a frame flush the batch, and false lets
            // switching the feature off flush it.
            var feature = GameFixture.Feature("Batch Damage Numbers");
            DamageNumberManager a = NewManager(), b = NewManager(), vanillaA = NewManager(), vanillaB = NewManager();
            try
            {
                SpawnHits(a, b);
                // With the feature on, spawning alone emits nothing; the numbers wait for the
                // flush.
                Assert.Equal(0, Numbers(a).Count + Numbers(b).Count);
                if (byFrame) GameFixture.Frames(1);
                // When byFrame is false, switching off is the only flush, and it must emit the
                // pending numbers. When byFrame is true, this just leaves the vanilla path active
                // for the reference managers below.
                feature.Toggle.Value = false;
                Assert.Equal(6, Numbers(a).Count + Numbers(b).Count);
                // The feature is off by now, so these two managers emit each number at once and
                // serve as the reference.
                SpawnHits(vanillaA, vanillaB);
            }
            finally { feature.Toggle.Value = true; }
            // The lists are compared element by element, so the batched numbers must match vanilla
            // in order, position, colour and custom data.
            Assert.Equal(Numbers(vanillaA), Numbers(a));
            Assert.Equal(Numbers(vanillaB), Numbers(b));
            // The crit bleed hit in b carries the bleed colour multiplied by a fixed tint, and
            // custom data holding its amount 250.
            Assert.Contains((Hits[1].position, (Color32)(DamageColor.FindColor(DamageColorIndex.Bleed) * new Color(0.5568628f, 0.29411766f, 0.6039216f)), new Vector4(1, 0, 250, 1)), Numbers(b));
            foreach (var m in new[] { a, b, vanillaA, vanillaB }) Object.Destroy(m.gameObject);
        }

        /// <summary>
        /// The child mesh carries a SkinnedMeshRenderer, whose inCameraView sets on-screen or
        /// off-screen, and a DitherModel, whose fade the limit test reads. The Corpse is added
        /// last, on the root.
        /// </summary>
        private static Corpse NewCorpse(string name, bool visible = true)
        {
            var go = new GameObject(name);
            var mesh = new GameObject("mesh", typeof(SkinnedMeshRenderer), typeof(DitherModel));
            mesh.GetComponent<SkinnedMeshRenderer>().inCameraView = visible;
            mesh.transform.SetParent(go.transform);
            return go.AddComponent<Corpse>();
        }

        /// <summary>
        /// Each bone starts interpolated with an enabled collider, so the freeze test can see both
        /// switched off and then restored.
        /// </summary>
        private static Rigidbody Bone(Corpse corpse, Vector3 velocity)
        {
            var bone = new GameObject("bone", typeof(Rigidbody), typeof(BoxCollider));
            bone.transform.SetParent(corpse.transform);
            var rb = bone.GetComponent<Rigidbody>();
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.velocity = velocity;
            return rb;
        }

        [Fact]
        public void Corpses_AnEndedDeathClipAndARestingRagdollFreeze_NotALoopOrARollingOne_AndOffUndoesIt()
        {
            var feature = GameFixture.Feature("Corpse Cleanup");
            Corpse oneShot = NewCorpse("oneShot"), looping = NewCorpse("looping"), ragdoll = NewCorpse("ragdoll"), rolling = NewCorpse("rolling");
            oneShot.gameObject.AddComponent<Animator>().Play("death", 1f, loop: false);
            looping.gameObject.AddComponent<Animator>().Play("writhe", 1f, loop: true);
            // In the stub, the resting bone's energy is 0.5 × 0 = 0, below the 0.005 sleep
            // threshold. The rolling bone's speed of 4 gives 0.5 × 16 = 8, so it never counts as
            // at rest.
            Rigidbody resting = Bone(ragdoll, Vector3.zero), moving = Bone(rolling, new Vector3(0, 0, 4));
            ragdoll.gameObject.AddComponent<RagdollController>().bones = new[] { resting.transform };
            rolling.gameObject.AddComponent<RagdollController>().bones = new[] { moving.transform };

            GameFixture.Frames(150);   // 2.5 s: before Freeze After Seconds (3)
            Assert.True(oneShot.GetComponent<Animator>().enabled);
            // 240 frames in all, 4 s at the rate implied above, which is past the 3 s freeze time.
            GameFixture.Frames(90);
            // (death clip's animator, looping one's, resting bone kinematic, its interpolation, its collider, rolling bone kinematic)
            var state = () => (oneShot.GetComponent<Animator>().enabled, looping.GetComponent<Animator>().enabled, resting.isKinematic,
                resting.interpolation, resting.GetComponent<Collider>().enabled, moving.isKinematic);
            // The ended death clip's animator is off while the looping one keeps running; the
            // resting bone is kinematic, uninterpolated and without collisions; the rolling bone
            // is untouched.
            Assert.Equal((false, true, true, RigidbodyInterpolation.None, false, false), state());
            // Switching off restores every frozen part. No frame runs after switching back on, so
            // nothing has been frozen again by the next assert.
            feature.Toggle.Value = false;
            feature.Toggle.Value = true;
            Assert.Equal((true, true, false, RigidbodyInterpolation.Interpolate, true, false), state());
            foreach (var c in new[] { oneShot, looping, ragdoll, rolling }) Object.Destroy(c.gameObject);
            GameFixture.Frames(1);
        }

        [Fact]
        public void Corpses_OverTheLimitTheOldestFadeOnScreenToo_AndOffFinishesTheirFade()
        {
            var feature = GameFixture.Feature("Corpse Cleanup");
            // A by-ref accessor to Corpse's private static maxCorpses, so the test can lower the
            // limit and restore it in finally.
            var maxCorpses = AccessTools.StaticFieldRefAccess<int>(AccessTools.Field(typeof(Corpse), "maxCorpses"));
            int limit = maxCorpses();
            maxCorpses() = 2;
            try
            {
                // Four on-screen corpses in creation order, then one off-screen corpse made last,
                // so it is among the two newest.
                var corpses = Enumerable.Range(0, 4).Select(i => NewCorpse("corpse" + i)).ToArray();
                Corpse offScreen = NewCorpse("offScreen", visible: false);
                GameFixture.Frames(30);
                // With a limit of 2 and five corpses, the three oldest dissolve even though they
                // are on screen. The two newest, corpses[3] and offScreen, keep going.
                Assert.Equal(new[] { true, true, true, false, false }, corpses.Append(offScreen).Select(c => c.dissolve));
                // After 30 frames the oldest is partway through its fade.
                Assert.InRange(corpses[0].GetComponentInChildren<DitherModel>().fade, 0.4f, 0.6f);

                // Off then on, plus one frame, must finish the fades under way. The destroyed
                // corpses then convert to false in the check below.
                feature.Toggle.Value = false;
                feature.Toggle.Value = true;
                GameFixture.Frames(1);
                Assert.False(corpses[0] || corpses[1] || corpses[2]);
                // Only the corpses that may still exist are destroyed.
                foreach (var c in corpses.Skip(2).Append(offScreen)) if (c) Object.Destroy(c.gameObject);
                GameFixture.Frames(1);
            }
            finally { maxCorpses() = limit; }
        }

        /// <summary>
        /// main is a struct returned by value, and C# won't assign a member on it directly. A local
        /// copy is used instead; in the stub it points at the same system.
        /// </summary>
        private static ParticleSystem Particles(GameObject go, ParticleSystemCullingMode mode)
        {
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.cullingMode = mode;
            return ps;
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Culling_CharactersAnimatorsSkipPosesOffscreen_ButNotTheLocalPlayersOwn(bool localPlayer)
        {
            // Whether this master's NetworkUser is the local player decides the culling mode
            // expected below.
            var master = new GameObject("master", typeof(CharacterMaster), typeof(PlayerCharacterMasterController), typeof(NetworkUser));
            master.GetComponent<PlayerCharacterMasterController>().networkUser = master.GetComponent<NetworkUser>();
            master.GetComponent<NetworkUser>().isLocalPlayer = localPlayer;
            var body = new GameObject("body").AddComponent<CharacterBody>();
            body.master = master.GetComponent<CharacterMaster>();
            // Only the model under the body belongs to a character. alreadyCulled has no body and
            // starts at CullCompletely.
            var model = new GameObject("mdl", typeof(Animator), typeof(CharacterModel));
            model.transform.SetParent(body.transform);
            var alreadyCulled = new GameObject("mdlCulled", typeof(Animator), typeof(CharacterModel));
            alreadyCulled.GetComponent<Animator>().cullingMode = AnimatorCullingMode.CullCompletely;
            GameFixture.Frames(1);
            // One frame is enough: a non-local character's animator skips transforms off screen,
            // while the local player's keeps animating.
            Assert.Equal(localPlayer ? AnimatorCullingMode.AlwaysAnimate : AnimatorCullingMode.CullUpdateTransforms, model.GetComponent<Animator>().cullingMode);
            // A mode already set to CullCompletely is left as it is.
            Assert.Equal(AnimatorCullingMode.CullCompletely, alreadyCulled.GetComponent<Animator>().cullingMode);
            foreach (var go in new[] { master, body.gameObject, alreadyCulled }) Object.Destroy(go);
        }

        [Fact]
        public void Culling_ANewItemDisplayCullsItsAnimatorsAndPausesItsParticles()
        {
            var prefab = new GameObject("DisplayPrefab");
            var part = new GameObject("part", typeof(Animator));
            part.transform.SetParent(prefab.transform);
            Particles(part, ParticleSystemCullingMode.AlwaysSimulate);
            var bone = new GameObject("bone");
            var earlier = new GameObject("earlier", typeof(Animator));
            earlier.transform.SetParent(bone.transform);

            // The bone already has earlier as child 0, so the newly placed display is child 1.
            new CharacterModel.ParentedPrefabDisplay().ApplyInternal(prefab, bone.transform, Vector3.zero, Quaternion.identity, Vector3.one);
            var display = bone.transform.GetChild(1);
            Assert.Equal(AnimatorCullingMode.CullCompletely, display.GetComponentInChildren<Animator>().cullingMode);
            Assert.Equal(ParticleSystemCullingMode.Pause, display.GetComponentInChildren<ParticleSystem>().main.cullingMode);
            // The bone's earlier child and the prefab's own particles keep their modes, so only
            // the new instance is changed, not the template.
            Assert.Equal(AnimatorCullingMode.AlwaysAnimate, earlier.GetComponent<Animator>().cullingMode);
            Assert.Equal(ParticleSystemCullingMode.AlwaysSimulate, part.GetComponent<ParticleSystem>().main.cullingMode);
            Object.Destroy(prefab);
            Object.Destroy(bone);
        }

        [Fact]
        public void Culling_EffectAndGhostTemplatesPauseOffscreen_AndSwitchedOffAreRestored()
        {
            var feature = GameFixture.Feature("Offscreen Culling");
            var gameEffects = Enumerable.Range(0, EffectCatalog.effectCount).Select(i => EffectCatalog.GetEffectDef((EffectIndex)i)).ToArray();
            var gameProjectiles = Enumerable.Range(0, ProjectileCatalog.projectilePrefabCount).Select(i => ProjectileCatalog.GetProjectilePrefabProjectileControllerComponent(i).gameObject).ToArray();
            // the game's own templates, paused when loading finished
            Assert.Equal((3, 2), (gameEffects.Length, gameProjectiles.Length));
            Assert.All(gameEffects.Select(e => e.prefab).Concat(gameProjectiles.Select(p => p.GetComponent<ProjectileController>().ghostPrefab)),
                t => Assert.Equal(ParticleSystemCullingMode.Pause, t.GetComponent<ParticleSystem>().main.cullingMode));
            ParticleSystem effect = Particles(new GameObject("effect"), ParticleSystemCullingMode.AlwaysSimulate),
                ghost = Particles(new GameObject("ghost"), ParticleSystemCullingMode.AlwaysSimulate),
                pausedByGame = Particles(new GameObject("pausedByGame"), ParticleSystemCullingMode.Pause);
            var projectile = new GameObject("projectile");
            // Inactive, as a catalog prefab, with the ghost reached only through its
            // ProjectileController.
            projectile.SetActive(false);
            projectile.AddComponent<ProjectileController>().ghostPrefab = ghost.gameObject;
            // The feature is switched off before the catalogs change, so switching it on below is
            // what pauses the new entries.
            feature.Toggle.Value = false;
            EffectCatalog.SetEntries(new[] { new EffectDef { prefab = effect.gameObject }, new EffectDef { prefab = pausedByGame.gameObject } });
            ProjectileCatalog.SetProjectilePrefabs(new[] { projectile });
            try
            {
                feature.Toggle.Value = true;   // loading has finished, so at once, as at load
                Assert.Equal(ParticleSystemCullingMode.Pause, effect.main.cullingMode);
                Assert.Equal(ParticleSystemCullingMode.Pause, ghost.main.cullingMode);
                feature.Toggle.Value = false;
                Assert.Equal(ParticleSystemCullingMode.AlwaysSimulate, effect.main.cullingMode);
                Assert.Equal(ParticleSystemCullingMode.AlwaysSimulate, ghost.main.cullingMode);
                // pausedByGame was already Pause before the feature ran, so turning the feature
                // off leaves it paused.
                Assert.Equal(ParticleSystemCullingMode.Pause, pausedByGame.main.cullingMode);
            }
            finally
            {
                // The game's own entries are put back before the feature is switched on again, so
                // the next test sees the real catalogs.
                EffectCatalog.SetEntries(gameEffects);
                ProjectileCatalog.SetProjectilePrefabs(gameProjectiles);
                feature.Toggle.Value = true;
            }
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Culling_IkSolvesOnlyWhileASkinnedRendererOfItsModelIsVisible(bool visible)
        {
            var model = new GameObject("mdl", typeof(CharacterModel));
            var mesh = new GameObject("mesh", typeof(SkinnedMeshRenderer));
            mesh.transform.SetParent(model.transform);
            mesh.GetComponent<SkinnedMeshRenderer>().inCameraView = visible;
            // The IK sits under the model whose skinned renderer's visibility is being tested.
            var ik = new GameObject("ik").AddComponent<InverseKinematics>();
            ik.transform.SetParent(model.transform);
            ik.bone = new GameObject("foot").transform;
            ik.target = new GameObject("ground").transform;
            ik.target.position = new Vector3(0, -1, 0);
            GameFixture.Frames(1);
            // The foot starts at the origin. A visible model solves it onto the ground target at
            // (0, -1, 0); a hidden one leaves it at zero.
            Assert.Equal(visible ? ik.target.position : Vector3.zero, ik.bone.position);
            foreach (var go in new[] { model, ik.bone.gameObject, ik.target.gameObject }) Object.Destroy(go);
        }

        [Fact]
        public void Emotes_AnIdleConstraintIsDisabled_UntilActivated()
        {
            // A single source is enough to give the constraint work to skip while idle.
            var constraint = new GameObject("bone").AddComponent<EmoteConstraint>();
            constraint.AddSource(constraint.transform, new GameObject("emoteBone").transform);
            Assert.False(constraint.enabled);
            constraint.ActivateConstraints();
            Assert.True(constraint.enabled);
            constraint.DeactivateConstraints();
            Assert.False(constraint.enabled);
            Object.Destroy(constraint.gameObject);
            Object.Destroy(constraint.emoteBone.gameObject);
        }

        /// <summary>
        /// Filled by the postfix, one entry per TwoPartThing call on the recorded mapper only.
        /// </summary>
        private static readonly List<bool> originalRan = new List<bool>();
        private static BoneMapper recorded;
        /// <summary>
        /// Harmony gives a postfix __runOriginal, which is false when a prefix skipped the
        /// original.
        /// </summary>
        private static void RecordRun(BoneMapper __instance, bool __runOriginal) { if (__instance == recorded) originalRan.Add(__runOriginal); }

        /// <summary>
        /// a1 starts disabled and a2 starts enabled, playing a looping clip under a parent object
        /// named model. The model name and jank are what the named-mapper cases vary.
        /// </summary>
        private static BoneMapper NewMapper(string name, string model, bool jank)
        {
            var mapper = new GameObject(name).AddComponent<BoneMapper>();
            mapper.a1 = new GameObject("a1", typeof(Animator)).GetComponent<Animator>();
            mapper.a1.enabled = false;
            mapper.a2 = new GameObject("a2", typeof(Animator)).GetComponent<Animator>();
            mapper.a2.transform.SetParent(new GameObject(model).transform);
            mapper.a2.Play("none", 1f, loop: true);
            mapper.twopart = true;
            mapper.jank = jank;
            return mapper;
        }

        // a2 starts enabled, so the first frame is the original's (it rests a2); the idle frames after are the feature's.
        // Idle mappers under Bastian and mdlAssassin switch a1 as the original does, whether the feature is on or off.
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void Emotes_TwoPartThingWhileIdleIsTheFeaturesWork_WhileEmotingTheOriginals(bool emoting)
        {
            var feature = GameFixture.Feature("CustomEmotesAPI Idle Cost");
            var harmony = new Harmony("RiskOfFrames.Tests.TwoPartThing");
            // This patch is the test's own, removed by its Harmony id in finally.
            harmony.Patch(AccessTools.Method(typeof(BoneMapper), "TwoPartThing"), postfix: new HarmonyMethod(typeof(CharacterTests), nameof(RecordRun)));
            var mapper = recorded = NewMapper("mapper", "mdlCommando", jank: true);
            var ik = mapper.a2.transform.parent.gameObject.AddComponent<InverseKinematics>();
            // The IK on a2's parent starts disabled so the idle path's switching of it shows in
            // the assert.
            ik.enabled = false;
            var named = new[] { NewMapper("bastian", "Bastian", jank: false), NewMapper("assassin", "mdlAssassin", jank: true) };
            // Setting a current clip is what makes this mapper count as emoting.
            if (emoting) mapper.currentClip = new CustomAnimationClip();
            originalRan.Clear();
            try
            {
                GameFixture.Frames(3);
                Assert.Equal(emoting ? new[] { true, true, true } : new[] { true, false, false }, originalRan);
                // Idle leaves a1 on, a2 off, the IK on and oneFrameAnimatorLeeWay set; emoting
                // gives each value the other way round.
                Assert.Equal((!emoting, emoting, !emoting, !emoting), (mapper.a1.enabled, mapper.a2.enabled, ik.enabled, mapper.oneFrameAnimatorLeeWay));
                foreach (bool on in new[] { true, false })
                {
                    feature.Toggle.Value = on;
                    // a1 is cleared before each frame, so the assert shows what that frame did
                    // under each toggle value.
                    foreach (var m in named) m.a1.enabled = false;
                    GameFixture.Frames(1);
                    Assert.Equal((true, false), (named[0].a1.enabled, named[1].a1.enabled));
                }
            }
            finally
            {
                feature.Toggle.Value = true;
                foreach (var m in named.Append(mapper))
                    foreach (var go in new[] { m.a2.transform.parent.gameObject, m.gameObject, m.a1.gameObject }) Object.Destroy(go);
                GameFixture.Frames(1);
                // UnpatchAll with this id removes only this test's postfix.
                harmony.UnpatchAll(harmony.Id);
            }
        }
    }

    /// <summary>
    /// Outside the "game" collection: each run launches the game from a new folder.
    /// </summary>
    public sealed class EmotesLaunchTests
    {
        [Fact]
        public void WithoutCustomEmotesApiInstalled_TheFeatureIsNotApplicable()
        {
            string game = Launch.NewGameFolder();
            Assert.Contains("CustomEmotesAPI Idle Cost: on", Launch.Run(game, 1));
            // Removing the plugin's DLL is what makes the next launch report the feature as not
            // applicable.
            File.Delete(Path.Combine(game, "BepInEx", "plugins", "CustomEmotesAPI.dll"));
            Assert.Contains("CustomEmotesAPI Idle Cost: not applicable (CustomEmotesAPI not installed)", Launch.Run(game, 1));
            Directory.Delete(game, true);
        }
    }
}
