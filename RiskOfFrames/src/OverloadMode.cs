/*
 * Lowers the fixed simulation rate while the frame rate stays poor. Each frame, Update blends the
 * frame time into a smoothed value and checks whether the feature applies to the current network
 * role. If it does not, the rate drops straight back to 60 Hz. Otherwise two timers measure how
 * long the smoothed value has stayed past a threshold. SetOverloaded, the only writer of
 * Time.fixedDeltaTime here, switches the rate and clears both timers. Disabling the feature forces
 * 60 Hz.
 */
using BepInEx.Configuration;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfFrames
{
    // While the frame rate stays low, run fixed updates at 30 Hz instead of 60 until it recovers: below the enter
    // threshold for 2 seconds switches to 30 Hz, above the exit threshold for 5 seconds switches back.
    // Time.fixedDeltaTime is global; hosting with other players connected only switches when enabled in the config.
    internal sealed class OverloadMode : Feature
    {
        public override string Name => "Overload Mode (30 Hz When Overloaded)";
        public override string Description =>
            "When the game is overloaded (FPS below the threshold for a couple of seconds), simulate at 30 steps per second instead " +
            "of 60 until it recovers. Applies in single player and when you join someone's game; when hosting others only if enabled below. Measured a " +
            "third faster frames (host / single player) and a fifth faster (client) in huge late-game fights, but changes timing while active " +
            "(very fast attacks and short hit windows are checked half as often).";

        private ConfigEntry<float> enterFps, exitFps;
        private ConfigEntry<bool> whileHosting, asClient;

        /// <summary>
        /// Starts near a 60 fps frame time, so the first frames are not judged overloaded.
        /// </summary>
        private float smoothedMs = 16f;
        /// <summary>
        /// Seconds of real time spent continuously past the enter or exit threshold. Each resets to
        /// zero as soon as its condition breaks.
        /// </summary>
        private float slowFor, fastFor;
        private bool overloaded;

        /// <summary>
        /// Leaving overload always writes 1/60 s, whatever the fixed step was before overload
        /// began.
        /// </summary>
        private const float NormalStep = 1f / 60f, OverloadStep = 1f / 30f;

        protected override void BindExtra(ConfigFile config)
        {
            enterFps = config.Bind("Overload Mode", "Enter Below FPS", 30f, new ConfigDescription(
                "Switch to 30 Hz when FPS stays below this for 2 seconds.", new AcceptableValueRange<float>(5f, 60f)));
            exitFps = config.Bind("Overload Mode", "Exit Above FPS", 45f, new ConfigDescription(
                "Switch back to 60 Hz when FPS stays above this for 5 seconds.", new AcceptableValueRange<float>(10f, 120f)));
            whileHosting = config.Bind("Overload Mode", "Also While Hosting Others", false,
                "Also switch to 30 Hz while other players are connected to your game (everyone's game then runs at the host's timing).");
            asClient = config.Bind("Overload Mode", "Also When Joining Others", true,
                "Also switch your own game to 30 Hz when you're a client in someone else's game. Only your character's and your screen's " +
                "simulation is affected, not the host's.");
        }

        public override void Install(HarmonyLib.Harmony harmony)
        {
            // no patches: this feature only drives the global simulation rate from Update
        }

        public override void Update()
        {
            float frame = Time.unscaledDeltaTime;
            // Exponential average with weight 0.1: starting from 16 ms, one 100 ms frame gives 16
            // + 0.1 × 84 = 24.4 ms, so a single spike cannot trigger a switch.
            smoothedMs = Mathf.Lerp(smoothedMs, frame * 1000f, 0.1f);

            // More than one server connection is treated as other players being connected.
            bool hosted = NetworkServer.active && NetworkServer.connections.Count > 1;
            // As host or in single player it applies unless others are connected and whileHosting
            // is off. As a pure client it applies when asClient is set. With neither, or while
            // timeScale is 0, it is inactive.
            bool active = (NetworkServer.active ? whileHosting.Value || !hosted
                : NetworkClient.active && asClient.Value) && Time.timeScale != 0f;
            if (!active)
            {
                SetOverloaded(false);
                return;
            }
            if (!overloaded)
            {
                // With enter at 30 fps the threshold is 33.3 ms. Unscaled frame seconds
                // accumulate, so 2 real seconds above the threshold switch to 30 Hz.
                slowFor = smoothedMs > 1000f / enterFps.Value ? slowFor + frame : 0f;
                if (slowFor >= 2f) SetOverloaded(true);
            }
            else
            {
                // With exit at 45 fps the threshold is 22.2 ms, which must hold for 5 s. This
                // longer delay keeps the rate from flipping back and forth.
                fastFor = smoothedMs < 1000f / exitFps.Value ? fastFor + frame : 0f;
                if (fastFor >= 5f) SetOverloaded(false);
            }
        }

        private void SetOverloaded(bool on)
        {
            // The timers reset even when the state is unchanged, so inactive frames keep both at
            // zero.
            slowFor = fastFor = 0f;
            if (overloaded == on) return;
            overloaded = on;
            // fixedDeltaTime is global, so every FixedUpdate and physics step changes rate
            // together.
            Time.fixedDeltaTime = on ? OverloadStep : NormalStep;
            RofStats.OverloadSwitches++;
            Plugin.Log.LogInfo(on ? "Overload Mode: simulating at 30 Hz" : "Overload Mode: back to 60 Hz");
        }

        protected override void OnDisabled()
        {
            // Returns to 60 Hz if overloaded and clears the timers, so a later enable starts
            // counting afresh.
            SetOverloaded(false);
        }
    }
}
