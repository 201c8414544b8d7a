using HarmonyLib;
using RoR2.Projectile;
using UnityEngine;

namespace RiskOfFrames;

/// A projectile with no Renderer anywhere in its own hierarchy is drawn only
/// through its ghost, so its rigidbody interpolation has nothing visible to
/// do and is switched off when the projectile starts. Projectiles that carry
/// a Renderer of their own or in a child keep vanilla interpolation, and so
/// do projectiles without a rigidbody. To revert: uncheck in the menu.
internal sealed class LeanProjectilePhysics : Feature
{
    private static LeanProjectilePhysics? instance;

    public override string Name => "Lean Projectile Physics";

    public override string Description =>
        "Switch off rigidbody interpolation for projectiles that are only " +
        "drawn through their ghost (the interpolated positions are never " +
        "visible).";

    public override void Install(Harmony harmony)
    {
        instance = this;
        harmony.Patch(
            AccessTools.Method(typeof(ProjectileController), "Start"),
            postfix: new HarmonyMethod(typeof(LeanProjectilePhysics), nameof(StartPostfix)));
    }

    private static void StartPostfix(ProjectileController __instance)
    {
        if (instance == null || !instance.Enabled || !__instance) return;
        if (!__instance.TryGetComponent<Rigidbody>(out var body)) return;
        // Already without interpolation: nothing to change and nothing counted.
        if (body.interpolation == RigidbodyInterpolation.None) return;
        // Includes inactive children, so a renderer that is only switched on later still keeps
        // interpolation.
        if (__instance.GetComponentInChildren<Renderer>(true)) return;
        body.interpolation = RigidbodyInterpolation.None;
        RofStats.ProjectileInterpolationsOff++;
    }
}
