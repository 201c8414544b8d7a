using System;
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfFrames
{
    // Unity's default maximumDeltaTime of a third of a second allows up to 20 fixed updates for one frame at 60 Hz; after a
    // long frame those steps all run back to back. This caps the catch-up at a configurable number of steps.
    // Time.maximumDeltaTime is global: while hosting other players it stays at the vanilla value by default.
    internal sealed class PhysicsStepCap : Feature
    {
        public override string Name => "Limit Catch-Up Spikes";

        public override string Description =>
            "When a frame takes very long (over 133 ms), let the game catch up with at most 8 physics steps instead of 20, " +
            "so one slow moment doesn't snowball into several freezes. During such a spike the game runs in slow motion for an instant; normal " +
            "frames are unaffected. Not applied while you host other players.";

        private ConfigEntry<int> maxSteps;
        private ConfigEntry<bool> soloOnly;

        // vanilla default
        private const float VanillaMaxDelta = 1f / 3f;

        protected override void BindExtra(ConfigFile config)
        {
            maxSteps = config.Bind("Limit Catch-Up Spikes", "Max Steps Per Frame", 8,
                new ConfigDescription("Physics steps allowed per frame (vanilla allows 20).", new AcceptableValueRange<int>(2, 20)));
            soloOnly = config.Bind("Limit Catch-Up Spikes", "Not While Hosting Others", true,
                "Don't limit while you host other players (the host's slow motion would also slow everyone else). " +
                "Clients and single player are always limited.");
        }

        public override void Install(HarmonyLib.Harmony harmony)
        {
            // no patches: Update applies it every frame
        }

        public override void Update()
        {
            // Host plus at most one connection counts as solo, since the host's own local
            // connection is among them.
            bool solo = !NetworkServer.active || NetworkServer.connections.Count <= 1;
            // The cap is a step count times the current fixed step: 8 steps at 60 Hz gives 133 ms,
            // and at Overload Mode's 30 Hz the same 8 steps give 267 ms.
            float target = (!soloOnly.Value || solo) ? maxSteps.Value * Time.fixedDeltaTime : VanillaMaxDelta;
            // The value is only set when it changed, so the per-frame call does not reassign the
            // global each frame.
            if (!Mathf.Approximately(Time.maximumDeltaTime, target))
            {
                Time.maximumDeltaTime = target;
            }
        }

        protected override void OnDisabled()
        {
            // Turning the feature off hands back Unity's default instead of leaving the cap in
            // place.
            Time.maximumDeltaTime = VanillaMaxDelta;
        }
    }
}
