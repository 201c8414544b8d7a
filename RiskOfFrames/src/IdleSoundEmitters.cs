using System.Collections.Generic;
using HarmonyLib;
using RoR2.Audio;
using UnityEngine;

namespace RiskOfFrames;

/// Every one-shot point sound needs an emitter, which is a pooled AkGameObj.
/// An enabled emitter keeps updating while it sits idle in the pool.
///
/// An emitter is switched off when it is returned to the pool and switched
/// back on when it is requested again. Turning the feature on or off switches
/// the emitters that are pooled at that moment to match.
internal sealed class IdleSoundEmitters : Feature
{
    private static IdleSoundEmitters? instance;

    public override string Name => "Idle Sound Emitters";

    public override string Description =>
        "Switch off pooled one-shot sound emitters while they're idle " +
        "(vanilla keeps every one of them updating every frame forever). " +
        "Sounds are unchanged.";

    public override void Install(Harmony harmony)
    {
        instance = this;
        harmony.Patch(
            AccessTools.Method(typeof(PointSoundManager), "FreeEmitter"),
            postfix: new HarmonyMethod(typeof(IdleSoundEmitters), nameof(FreeEmitterPostfix)));
        harmony.Patch(
            AccessTools.Method(typeof(PointSoundManager), "RequestEmitter"),
            postfix: new HarmonyMethod(typeof(IdleSoundEmitters), nameof(RequestEmitterPostfix)));
    }

    /// <summary>
    /// Turning the feature on parks the emitters already in the pool; turning it off wakes them, so
    /// none stays switched off with the feature disabled.
    /// </summary>
    protected override void OnEnabled() => SetPooled(false);
    protected override void OnDisabled() => SetPooled(true);

    private static void SetPooled(bool enabled)
    {
        // The pool is read only when the feature is toggled, not per sound.
        var field = AccessTools.Field(typeof(PointSoundManager), "emitterPool");
        var pool = field?.GetValue(null) as Stack<AkGameObj>;
        if (pool == null) return;
        foreach (var emitter in pool)
            if (emitter) emitter.enabled = enabled;
    }

    private static void FreeEmitterPostfix(AkGameObj emitter)
    {
        if (instance != null && instance.Enabled && emitter)
        {
            emitter.enabled = false;
            RofStats.SoundEmittersParked++;
        }
    }

    private static void RequestEmitterPostfix(AkGameObj __result)
    {
        // Runs even when the feature is disabled, so an emitter parked earlier is never handed out
        // switched off.
        if (__result && !__result.enabled) __result.enabled = true;
    }
}
