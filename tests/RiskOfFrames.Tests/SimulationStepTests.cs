/*
 * These tests check three plugin features by driving the game's frames and fixed steps under host,
 * single-player or client network roles: per-inventory refresh spacing, the cap on catch-up steps
 * after a long frame, and switching the simulation to 30 Hz under load. xUnit builds a new
 * instance for each test, so the fields record the time settings, network role and connections
 * before the test changes them. Each test sets a role with Network, changes config through Set,
 * and drives frames. Dispose then destroys the created objects, runs the undo actions in reverse
 * and writes the saved engine state back. Inventories serve as counters: their equipmentCharges
 * are zeroed, and each test reads the rise per fixed step as the number of refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RiskOfFrames.Tests
{
    // Leaner Inventory Updates, Limit Catch-Up Spikes and Overload Mode, driven by the stand-in game's frames and fixed
    // steps as a host, a single player or a client, with the plugin started by the fixture.
    [Collection("game")]
    public sealed class SimulationStepTests : IDisposable
    {
        /// <summary>
        /// These are the feature names that GameFixture.Feature looks up. StepCap also serves as
        /// the config section name when Set binds the step-cap option.
        /// </summary>
        private const string Overload = "Overload Mode (30 Hz When Overloaded)", StepCap = "Limit Catch-Up Spikes";
        private readonly float fixedDeltaTime = Time.fixedDeltaTime, maximumDeltaTime = Time.maximumDeltaTime, timeScale = Time.timeScale;
        private readonly bool server = NetworkServer.active, client = NetworkClient.active;
        /// <summary>
        /// The connections are copied out before any test calls NetworkServer.Reset, so Dispose can
        /// add each one back.
        /// </summary>
        private readonly NetworkConnection[] connections = NetworkServer.connections.ToArray();
        /// <summary>
        /// Set fills this list with one restore action per change. Dispose runs it in reverse so
        /// the oldest value wins: setting an entry from 0 to 1 and then to 2 restores 1 first and
        /// then 0.
        /// </summary>
        private readonly List<Action> undo = new List<Action>();
        private readonly List<GameObject> made = new List<GameObject>();

        public void Dispose()
        {
            // Object.Destroy only takes effect at the end of a frame, which the closing Frames(1)
            // call provides.
            foreach (var go in made) UnityEngine.Object.Destroy(go);
            undo.Reverse();
            foreach (var action in undo) action();
            // off and on again: Overload Mode leaves 30 Hz and starts its timers anew
            var overload = GameFixture.Feature(Overload).Toggle;
            bool on = overload.Value;
            overload.Value = false;
            overload.Value = on;
            // Resetting first stops the test's own connections from lingering beside the restored
            // ones.
            NetworkServer.Reset();
            NetworkServer.active = server;
            foreach (var connection in connections) NetworkServer.AddConnection(connection);
            NetworkClient.active = client;
            Time.fixedDeltaTime = fixedDeltaTime;
            Time.maximumDeltaTime = maximumDeltaTime;
            Time.timeScale = timeScale;
            // One frame lets the pending destroys and the restored config and time values take
            // effect before the next test starts.
            GameFixture.Frames(1);
        }

        /// <summary>
        /// Connection ids run from 0 to connectionCount - 1. A host with exactly one connection is
        /// the single-player case in the theories below.
        /// </summary>
        private static void Network(bool asServer, int connectionCount, bool asClient)
        {
            NetworkServer.Reset();
            NetworkServer.active = asServer;
            NetworkClient.active = asClient;
            for (int i = 0; i < connectionCount; i++) NetworkServer.AddConnection(new NetworkConnection(i));
        }

        // Sets a setting of the plugin's config (the toggle when key is null) until the test ends.
        private void Set<T>(string feature, string section, string key, T value)
        {
            // When key is null, the feature's own toggle is used; the cast through object only
            // holds when T is bool. Otherwise BepInEx's Bind returns the entry already bound under
            // that section and key, and value only acts as a default if none exists yet.
            var entry = key == null ? (BepInEx.Configuration.ConfigEntry<T>)(object)GameFixture.Feature(feature).Toggle
                : GameFixture.Feature(feature).Toggle.ConfigFile.Bind(section, key, value);
            T old = entry.Value;
            entry.Value = value;
            // The old value is captured now, so the restore is independent of later changes made
            // by this test.
            undo.Add(() => entry.Value = old);
        }

        /// <summary>
        /// master false gives a bare inventory that is refreshed every step. master without player
        /// gives the enemy-style inventory whose refreshes are spread out. player adds the player
        /// controller on top.
        /// </summary>
        private Inventory MakeInventory(bool master, bool player)
        {
            var go = new GameObject("inventory");
            made.Add(go);
            var inventory = go.AddComponent<Inventory>();
            // The maximum is raised so the charge count, which the tests read as a refresh
            // counter, has room to climb.
            inventory.maxEquipmentCharges = 1000;
            if (master) go.AddComponent<CharacterMaster>();
            if (player) go.AddComponent<PlayerCharacterMasterController>();
            return inventory;
        }

        // Half-step frames, so no frame runs two fixed steps, until the counter (refreshed every step) has seen count.
        private static void Steps(int count, Inventory counter)
        {
            // At 1/60 s steps each frame lasts 1/120 s, so a step falls every second frame and
            // Steps(4) needs about eight frames. The limit of 100 frames ends the loop if the
            // counter stalls, and the assert below then fails.
            for (int i = 0; i < 100 && counter.equipmentCharges < count; i++) Engine.Frame(Time.fixedDeltaTime / 2f);
            Assert.Equal(count, counter.equipmentCharges);
        }

        [Fact]
        public void HostRefreshesNonPlayerInventoriesOnEveryFourthStepAtTheirOwnOffset_OthersAndDirectCallsAlways()
        {
            Network(true, 1, false);
            var enemies = new List<Inventory>();
            var lone = new List<Inventory>();
            for (int i = 0; i < 4; i++)
            {
                enemies.Add(MakeInventory(true, false));
                lone.Add(MakeInventory(false, false));
            }
            var player = MakeInventory(true, true);
            GameFixture.Frames(1);   // Start runs; fixed steps reach them from the next frame
            // Zeroing after Start means only the refreshes made by fixed steps are counted from
            // here on.
            foreach (var inventory in enemies.Concat(lone).Append(player)) inventory.equipmentCharges = 0;

            Steps(1, lone[0]);
            Assert.InRange(enemies.Sum(e => e.equipmentCharges), 1, 3);   // not all on the same step
            // After four steps every enemy has been refreshed exactly once, while the bare
            // inventories and the player are refreshed on all four.
            Steps(4, lone[0]);
            Assert.All(enemies, e => Assert.Equal(1, e.equipmentCharges));
            Assert.All(lone, e => Assert.Equal(4, e.equipmentCharges));
            Assert.Equal(4, player.equipmentCharges);

            // A direct call is not throttled, so each enemy goes from 1 to 2 at once.
            foreach (var enemy in enemies) enemy.RefreshInventoryStateServer();
            Assert.All(enemies, e => Assert.Equal(2, e.equipmentCharges));
        }

        [Fact]
        public void ClientInventoriesRefreshEveryStep()
        {
            // In the client role no server runs and there are no connections, so the enemy-style
            // inventory must count every step like the counter does.
            Network(false, 0, true);
            var enemy = MakeInventory(true, false);
            var counter = MakeInventory(false, false);
            GameFixture.Frames(1);
            enemy.equipmentCharges = counter.equipmentCharges = 0;
            Steps(4, counter);
            Assert.Equal(4, enemy.equipmentCharges);
        }

        [Theory]
        [InlineData(true, 1, false, true, true, true)]     // single player: the host's own connection only
        [InlineData(false, 0, true, true, true, true)]     // client
        [InlineData(true, 3, false, true, true, false)]    // hosting others with Not While Hosting Others
        [InlineData(true, 3, false, false, true, true)]    // hosting others without it
        [InlineData(true, 1, false, true, false, false)]   // switched off
        public void ALongFrameCatchesUpWithAtMostMaxStepsPerFrame(bool asServer, int connectionCount, bool asClient, bool notWhileHosting, bool on, bool capped)
        {
            Network(asServer, connectionCount, asClient);
            // The "Not While Hosting Others" option lives in the StepCap section. It only matters
            // in the row with three connections.
            Set(StepCap, StepCap, "Not While Hosting Others", notWhileHosting);
            Set<bool>(StepCap, null, null, on);
            // Two frames let the plugin apply the new settings to Time.maximumDeltaTime before the
            // check.
            GameFixture.Frames(2);
            // When capped the limit is eight fixed steps, 8/60 ≈ 0.1333 s at 60 Hz. Otherwise it
            // is 1/3 s. Both are compared to five decimals.
            Assert.Equal(capped ? 8 * Time.fixedDeltaTime : 1f / 3f, Time.maximumDeltaTime, 5);

            float before = Time.fixedTime;
            // At 1/60 s steps, a single 0.5 s frame is limited to 1/3 s of catch-up when uncapped,
            // which is about 20 steps, and to 8 steps when capped. The ranges allow one step less
            // for float accumulation.
            Engine.Frame(0.5f);
            // The result is rounded because fixedTime builds up float error, so the division
            // rarely comes out whole.
            int steps = Mathf.RoundToInt((Time.fixedTime - before) / Time.fixedDeltaTime);
            Assert.InRange(steps, capped ? 7 : 19, capped ? 8 : 20);
        }

        // Off and on again, then fast frames, so earlier frames weigh nothing.
        private static void Settle()
        {
            var toggle = GameFixture.Feature(Overload).Toggle;
            toggle.Value = false;
            toggle.Value = true;
            // Forty frames at the default frame time fill the feature's measurement with fast
            // frames.
            GameFixture.Frames(40);
        }

        [Fact]
        public void SlowFramesFor2SecondsSwitchTo30Hz_FastFramesFor5SecondsSwitchBack()
        {
            Network(true, 1, false);
            Settle();
            GameFixture.Frames(36, 1f / 20f);   // 1.8 s below 30 FPS
            Assert.Equal(1f / 60f, Time.fixedDeltaTime);
            // The frames now total 56 × 0.05 s = 2.8 s below 30 FPS, past the 2-second mark, so
            // the step has switched to 1/30 s.
            GameFixture.Frames(20, 1f / 20f);
            Assert.Equal(1f / 30f, Time.fixedDeltaTime);
            GameFixture.Frames(4 * 60, 1f / 60f);   // 4 s above 45 FPS
            Assert.Equal(1f / 30f, Time.fixedDeltaTime);
            // The fast frames now total 6 s, past 5 s, so the step returns to 1/60 s.
            GameFixture.Frames(2 * 60, 1f / 60f);
            Assert.Equal(1f / 60f, Time.fixedDeltaTime);
        }

        [Theory]
        [InlineData(true, 3, false, false, true, false)]   // hosting others
        [InlineData(true, 3, false, true, true, true)]     // hosting others with Also While Hosting Others
        [InlineData(false, 0, true, false, true, true)]    // client
        [InlineData(false, 0, true, false, false, false)]  // client without Also When Joining Others
        public void SlowFramesSwitchWhileHostingOrJoiningOthersOnlyWhenAllowed(bool asServer, int connectionCount, bool asClient, bool whileHosting, bool whenJoining, bool switches)
        {
            Network(asServer, connectionCount, asClient);
            Set(Overload, "Overload Mode", "Also While Hosting Others", whileHosting);
            Set(Overload, "Overload Mode", "Also When Joining Others", whenJoining);
            Settle();
            // Sixty frames of 0.05 s give 3 s below 30 FPS, enough to switch wherever the role
            // allows it.
            GameFixture.Frames(60, 1f / 20f);
            Assert.Equal(switches ? 1f / 30f : 1f / 60f, Time.fixedDeltaTime);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void PausingOrSwitchingOffReturnsTo60Hz(bool pause)
        {
            Network(true, 1, false);
            Settle();
            GameFixture.Frames(60, 1f / 20f);
            Assert.Equal(1f / 30f, Time.fixedDeltaTime);
            // A timeScale of 0 counts as paused. Dispose later restores the saved timeScale.
            if (pause) Time.timeScale = 0f;
            else Set<bool>(Overload, null, null, false);
            // A single frame suffices, so the return to 60 Hz must happen without any waiting
            // period.
            GameFixture.Frames(1, 1f / 20f);
            Assert.Equal(1f / 60f, Time.fixedDeltaTime);
        }
    }
}
