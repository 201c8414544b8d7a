/*
 * Changes culling modes so that Unity skips work for characters, item displays and particle
 * templates that are off-screen, and skips inverse kinematics solves whose model is not seen.
 * Install hooks CharacterModel.Start, the item display's ApplyInternal, the IK LateUpdate and the
 * game's load event. Each hook checks On and its own sub-setting when it fires, so later toggling
 * only affects objects created afterwards, apart from templates. The template pass runs once per
 * enable, guarded by templatesDone. It records every system it changes in pausedTemplates, so
 * disabling can restore them and the next enable can redo the pass.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using RoR2;
using UnityEngine;

namespace RiskOfFrames
{
    // Lets Unity skip work for things nobody sees; the local player's own character is never touched.
    //   - Characters ("Animators"): CharacterModel animators that always animate are set to CullUpdateTransforms, so
    //     off-screen characters skip writing their bone transforms while their animation logic still runs.
    //     Animators inside item displays are set to CullCompletely.
    //   - Inverse kinematics: Generics' InverseKinematics.LateUpdate is skipped while none of the model's skinned
    //     renderers is visible.
    //   - Particle systems ("Particles"): effect and projectile ghost templates that always simulate are set to pause
    //     off-screen once, at game load; particle systems in item displays get the same when the display is created.
    internal sealed class OffscreenCulling : Feature
    {
        public override string Name => "Offscreen Culling";

        public override string Description =>
            "Let Unity skip pose updates of off-screen characters (their animations still run) and pause off-screen effect particles. Never your own character.";

        /// <summary>
        /// Set in Install. The static hooks reach the config entries through it, and On stays false
        /// until it is set.
        /// </summary>
        private static OffscreenCulling instance;

        // Skinned renderers per IK component; cleared when it grows past 4096 entries.
        private static readonly Dictionary<Component, Renderer[]> ikRenderers = new Dictionary<Component, Renderer[]>();

        /// <summary>
        /// Read when a hook fires rather than at install, so changing them affects characters and
        /// displays spawned afterwards without a restart.
        /// </summary>
        private ConfigEntry<bool> animators, particles;
        private static bool templatesDone;
        /// <summary>
        /// Holds exactly the systems the template pass switched from AlwaysSimulate, so a restore
        /// leaves systems alone if the game already culled them.
        /// </summary>
        private static readonly List<ParticleSystem> pausedTemplates = new List<ParticleSystem>();

        protected override void BindExtra(ConfigFile config)
        {
            animators = config.Bind("Offscreen Culling", "Animators", true, "Skip writing off-screen characters' bone poses (animation logic still runs).");
            particles = config.Bind("Offscreen Culling", "Particles", true, "Pause effect and projectile particle systems while they're off-screen (set once on their templates).");
        }

        public override void Install(Harmony harmony)
        {
            instance = this;

            // Postfix: ModelStart sees each CharacterModel after that model's own Start has run.
            harmony.Patch(AccessTools.Method(typeof(CharacterModel), "Start"),
                postfix: new HarmonyMethod(typeof(OffscreenCulling), nameof(ModelStart)));

            // The nested type and its method are found by name. If either is missing, only item
            // displays are left unchanged and the rest of the feature still installs.
            var ppd = AccessTools.Inner(typeof(CharacterModel), "ParentedPrefabDisplay");
            var apply = ppd == null ? null : AccessTools.Method(ppd, "ApplyInternal");
            if (apply != null)
            {
                // DisplayCreated receives the display's parent transform through the parameter
                // name and takes the newest child as the created display.
                harmony.Patch(apply, postfix: new HarmonyMethod(typeof(OffscreenCulling), nameof(DisplayCreated)));
            }
            else
            {
                Plugin.Log.LogWarning($"{Name}: item display hook not found; item displays are left alone");
            }

            // Effect and projectile catalogs are only filled after load. The On check keeps a
            // feature switched off before load from pausing them, and OnEnabled covers enabling
            // after load.
            RoR2Application.onLoad += () => { if (On) PauseTemplates(); };

            // The IK type is resolved by name from the Generics library. Without it no IK hook is
            // installed and nothing is logged.
            var ik = AccessTools.TypeByName("Generics.Dynamics.InverseKinematics");
            var ikLate = ik == null ? null : AccessTools.Method(ik, "LateUpdate");
            if (ikLate != null)
            {
                // A prefix that returns false makes Harmony skip the original LateUpdate for that
                // frame.
                harmony.Patch(ikLate, prefix: new HarmonyMethod(typeof(OffscreenCulling), nameof(IkPrefix)));
            }
        }

        protected override void OnEnabled()
        {
            // Before load, the onLoad handler does the pass. After load it runs here at once, and
            // PauseTemplates returns early if the pass has already run.
            if (RoR2Application.loadFinished) PauseTemplates();
        }

        // Restores the particle culling mode set on templates; characters and item displays already spawned keep theirs.
        protected override void OnDisabled()
        {
            RestoreTemplates();
        }

        /// <summary>
        /// Hooks can fire before Install and while the feature is off, so each of them checks this
        /// first.
        /// </summary>
        private static bool On => instance != null && instance.Enabled;

        private static void ModelStart(CharacterModel __instance)
        {
            if (!On || !instance.animators.Value || !__instance) return;
            var body = __instance.body;
            // Any missing link in this chain counts as not local, so a model without a body,
            // master or network user is culled like any other character.
            if (body && body.master && body.master.playerCharacterMasterController && body.master.playerCharacterMasterController.networkUser
                && body.master.playerCharacterMasterController.networkUser.isLocalPlayer)
            {
                return;
            }
            var anim = __instance.GetComponent<Animator>();
            // Only AlwaysAnimate is changed. An animator the game already culls keeps its mode, so
            // a second call on the same model neither changes nor counts it again.
            if (!anim || anim.cullingMode != AnimatorCullingMode.AlwaysAnimate) return;
            anim.cullingMode = AnimatorCullingMode.CullUpdateTransforms;
            RofStats.AnimatorsCulled++;
        }

        private static void DisplayCreated(Transform parent)
        {
            if (!On || !parent || parent.childCount == 0) return;
            // The last child is taken as the display just instantiated under this parent. When
            // there are no children there is nothing to inspect.
            var display = parent.GetChild(parent.childCount - 1).gameObject;
            if (instance.animators.Value)
            {
                // Passing true includes inactive children, so parts that are switched on later are
                // covered as well.
                foreach (var anim in display.GetComponentsInChildren<Animator>(true))
                {
                    if (anim.cullingMode != AnimatorCullingMode.CullCompletely)
                    {
                        // Item-display animators stop completely while off-screen, which is
                        // stricter than the CullUpdateTransforms used for characters.
                        anim.cullingMode = AnimatorCullingMode.CullCompletely;
                        RofStats.ItemDisplayAnimatorsCulled++;
                    }
                }
            }
            if (instance.particles.Value)
            {
                foreach (var ps in display.GetComponentsInChildren<ParticleSystem>(true))
                {
                    var main = ps.main;
                    // These systems are not added to pausedTemplates, so disabling the feature
                    // leaves already created displays paused.
                    if (main.cullingMode == ParticleSystemCullingMode.AlwaysSimulate)
                    {
                        main.cullingMode = ParticleSystemCullingMode.Pause;
                        RofStats.ItemDisplayParticlesCulled++;
                    }
                }
            }
        }

        // Skip solving an IK that no visible skinned renderer will draw.
        // An IK whose model is missing or has no skinned renderer always solves.
        private static bool IkPrefix(Component __instance)
        {
            // Returning true lets the original LateUpdate solve as usual.
            if (!On || !instance.animators.Value || !__instance) return true;
            if (!ikRenderers.TryGetValue(__instance, out var renderers))
            {
                var model = __instance.GetComponentInParent<CharacterModel>();
                // An IK outside any CharacterModel caches an empty array, so later calls skip the
                // lookup and always solve.
                renderers = model ? model.GetComponentsInChildren<SkinnedMeshRenderer>(true) : new Renderer[0];
                // The whole cache is dropped at once. Afterwards each IK rebuilds its own entry on
                // its next LateUpdate.
                if (ikRenderers.Count > 4096) ikRenderers.Clear();
                ikRenderers[__instance] = renderers;
            }
            if (renderers.Length == 0) return true;
            foreach (var r in renderers)
            {
                // Destroyed renderers count as not visible. isVisible is true while any camera
                // renders it, so a single visible renderer keeps the solve.
                if (r && r.isVisible) return true;
            }
            RofStats.IkSolvesSkipped++;
            return false;
        }

        private static void PauseTemplates()
        {
            // With Particles off, nothing happens and templatesDone stays false, so a later enable
            // still runs the pass if the setting is on by then.
            if (templatesDone || !instance.particles.Value) return;
            templatesDone = true;
            // An effect prefab can also be a projectile ghost. The set makes each prefab processed
            // once, and its count is the template count in the log.
            var done = new HashSet<GameObject>();
            for (int i = 0; i < EffectCatalog.effectCount; i++)
            {
                // A missing effect definition gives a null prefab, which PauseTemplate rejects.
                PauseTemplate(EffectCatalog.GetEffectDef((EffectIndex)i)?.prefab, done);
            }
            for (int i = 0; i < ProjectileCatalog.projectilePrefabCount; i++)
            {
                var proj = ProjectileCatalog.GetProjectilePrefabProjectileControllerComponent(i);
                PauseTemplate(proj ? proj.ghostPrefab : null, done);
            }
            Plugin.Log.LogInfo($"Offscreen Culling: {pausedTemplates.Count} particle systems in {done.Count} effect/projectile templates pause off-screen");
        }

        private static void PauseTemplate(GameObject template, HashSet<GameObject> seen)
        {
            // seen.Add returns false for a prefab that has already been handled in this pass.
            if (!template || !seen.Add(template)) return;
            foreach (var ps in template.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = ps.main;
                if (main.cullingMode != ParticleSystemCullingMode.AlwaysSimulate) continue;
                main.cullingMode = ParticleSystemCullingMode.Pause;
                // The change is made on the prefab itself, so instances spawned later pause
                // off-screen while instances already spawned keep their mode.
                pausedTemplates.Add(ps);
                RofStats.ParticleSystemsCulled++;
            }
        }

        private static void RestoreTemplates()
        {
            foreach (var ps in pausedTemplates)
            {
                if (!ps) continue;
                var main = ps.main;
                // AlwaysSimulate is the only mode PauseTemplate switches away from, so writing it
                // back restores each recorded system exactly.
                main.cullingMode = ParticleSystemCullingMode.AlwaysSimulate;
            }
            pausedTemplates.Clear();
            // Clearing the list and the flag together lets the next OnEnabled redo the whole pass.
            templatesDone = false;
        }
    }
}
