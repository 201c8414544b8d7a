/*
 * Drives the plugin's effect merging, emitter pooling, sound merging and performance log through
 * the game's own spawn and sound calls and stepped frames, then reads the running counters the
 * game keeps (effects played, messages sent, events posted, position updates) or the CSV the log
 * writes. Every test runs against the one game the "game" collection starts, so the counters are
 * compared to a baseline taken first. Most tests step a frame before they begin, so nothing an
 * earlier test spawned can merge with theirs. Any global a test changes (server flag, a feature
 * toggle, a config value, the scene) is put back in a finally block.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace RiskOfFrames.Tests
{
    // Merge Duplicate Effects, Idle Sound Emitters, Merge Duplicate Sounds and the Performance Log, driven as the game
    // drives them: spawns, sounds and frames of the stand-in game, with the plugin started by the fixture.
    [Collection("game")]
    public sealed class EffectAndSoundTests
    {
        /// <summary>
        /// Only x varies, which picks the merge cell. Taking the cells as half a unit wide, 1.1 and
        /// 1.4 are 2.2 and 2.8 half-units and share cell 2, while 1.6 is 3.2 and falls in cell 3.
        /// </summary>
        private static EffectData At(float x, uint generic = 0) => new EffectData { origin = new Vector3(x, 7f, 0f), genericUInt = generic };

        [Fact]
        public void SameEffectInOneHalfUnitCellSpawnsOnceAFrame_AnotherFrameCellIndexOrDataSpawnsAgain()
        {
            GameFixture.Frames(1);
            int played = EffectManager.effectsPlayed;
            EffectManager.SpawnEffect((EffectIndex)3, At(1.1f), false);
            EffectManager.SpawnEffect((EffectIndex)3, At(1.4f), false);      // same cell, same data: merged
            EffectManager.SpawnEffect((EffectIndex)3, At(1.6f), false);      // next cell
            EffectManager.SpawnEffect((EffectIndex)4, At(1.1f), false);      // another effect
            EffectManager.SpawnEffect((EffectIndex)3, At(1.1f, 9), false);   // other data
            // Five spawns and one merge give four plays.
            Assert.Equal(played + 4, EffectManager.effectsPlayed);
            // The merge key is only remembered within a frame, so the same spawn plays again once
            // a frame has passed.
            GameFixture.Frames(1);
            EffectManager.SpawnEffect((EffectIndex)3, At(1.1f), false);
            Assert.Equal(played + 5, EffectManager.effectsPlayed);
        }

        [Fact]
        public void TransmittedSpawnOnTheServerIsKeyedApartFromALocalOne()
        {
            // The server flag is global and shared with the other tests, hence the saved value.
            bool wasServer = NetworkServer.active;
            NetworkServer.active = true;
            try
            {
                GameFixture.Frames(1);
                int sent = EffectManager.messagesSent, played = EffectManager.effectsPlayed;
                // The local spawn plays on the host and sends nothing.
                EffectManager.SpawnEffect((EffectIndex)5, At(2f), false);
                EffectManager.SpawnEffect((EffectIndex)5, At(2f), true);   // still sent to the clients
                EffectManager.SpawnEffect((EffectIndex)5, At(2f), true);
                // The two transmitted spawns merge with each other but not with the local one, so
                // exactly one message goes out.
                Assert.Equal(sent + 1, EffectManager.messagesSent);
                Assert.Equal(played + 1, EffectManager.effectsPlayed);     // the host had already shown it
            }
            finally { NetworkServer.active = wasServer; }
        }

        [Fact]
        public void PooledEmittersAreSwitchedOffAndBackOnWhenRequested_TogglingSwitchesThePool()
        {
            // Features are found by display name, and their Toggle is the config entry that
            // switches them.
            var feature = GameFixture.Feature("Idle Sound Emitters");
            // The two sounds are 100 m apart, so sound merging can't fold them into one.
            PointSoundManager.EmitSoundLocal(new AkEventIdArg(101), new Vector3(100f, 0f, 0f));
            PointSoundManager.EmitSoundLocal(new AkEventIdArg(102), new Vector3(200f, 0f, 0f));
            GameFixture.Frames(70);   // every sound has had its time: all emitters are back in the pool
            // This array is captured once and reused below, so an emitter created later would not
            // be in it.
            var emitters = Object.FindObjectsOfType<AkGameObj>();
            // Other tests may have left pooled emitters as well, so this is a lower bound.
            Assert.True(emitters.Length >= 2);
            Assert.All(emitters, e => Assert.False(e.enabled));
            // No position updates over three frames shows that the switched-off emitters send
            // nothing to the sound engine.
            int updates = AkSoundEngine.positionUpdates;
            GameFixture.Frames(3);
            Assert.Equal(updates, AkSoundEngine.positionUpdates);

            PointSoundManager.EmitSoundLocal(new AkEventIdArg(103), new Vector3(300f, 0f, 0f));
            // Exactly one emitter of the captured set is enabled, so the new sound reused a pooled
            // emitter instead of creating one.
            Assert.Single(emitters, e => e.enabled);
            try
            {
                // Switching the feature off re-enables every pooled emitter, and switching it back
                // on turns them all off again except the one still playing.
                feature.Toggle.Value = false;
                Assert.All(emitters, e => Assert.True(e.enabled));
                feature.Toggle.Value = true;
                Assert.Single(emitters, e => e.enabled);
            }
            finally { feature.Toggle.Value = true; }
        }

        [Fact]
        public void SameSoundInOneTwoMetreCellPlaysOnceAFrame_ByNameAndByIdMeet()
        {
            GameFixture.Frames(1);
            // The id is taken from the name so that the by-id and by-name calls produce the same
            // key.
            uint id = AkSoundEngine.GetIDFromString("Play_item_proc_chain");
            int posted = AkSoundEngine.eventsPosted;
            // A non-zero return is a playing id and 0 means the sound was merged. With 2 m cells,
            // 2.1 and 3.9 fall in cell 1 (1.05 and 1.95), while 4.1 is 2.05 and falls in cell 2.
            Assert.NotEqual(0u, PointSoundManager.EmitSoundLocal(new AkEventIdArg(id), new Vector3(2.1f, 0f, 0f)));
            Assert.Equal(0u, PointSoundManager.EmitSoundLocal("Play_item_proc_chain", new Vector3(3.9f, 0f, 0f)));
            Assert.NotEqual(0u, PointSoundManager.EmitSoundLocal("Play_item_proc_chain", new Vector3(4.1f, 0f, 0f)));
            Assert.Equal(posted + 2, AkSoundEngine.eventsPosted);
            GameFixture.Frames(1);
            Assert.NotEqual(0u, PointSoundManager.EmitSoundLocal(new AkEventIdArg(id), new Vector3(2.1f, 0f, 0f)));
        }

        [Fact]
        public void IdZeroAndNullNamesAreNeverMerged()
        {
            GameFixture.Frames(1);
            int posted = AkSoundEngine.eventsPosted;
            for (int i = 0; i < 2; i++)
            {
                // Id 0 and a null name give no key, so each of the four calls posts.
                PointSoundManager.EmitSoundLocal(new AkEventIdArg(0), Vector3.zero);
                PointSoundManager.EmitSoundLocal((string)null, Vector3.zero);
            }
            Assert.Equal(posted + 4, AkSoundEngine.eventsPosted);
        }

        // Frames at 40 FPS, in real time as well, since the log's window runs on the real clock.
        private static void Play(float seconds)
        {
            // At 0.025 s a frame, 5.2 s is about 208 frames.
            for (float t = 0f; t < seconds; t += 0.025f) Engine.Frame(0.025f);
        }

        [Fact]
        public void PerformanceLogAppendsALinePerIntervalOfARun_FromItsFrameTimes_AndNothingOutsideOne()
        {
            var feature = GameFixture.Feature("Performance Log");
            // Binding the same section and key again returns the entry already bound, so setting
            // it changes the interval the log uses.
            var interval = feature.Toggle.ConfigFile.Bind("Performance Log", "Interval Seconds", 30f);
            string path = Path.Combine(Paths.BepInExRootPath, "RiskOfFrames-perf.csv");
            bool wasServer = NetworkServer.active;
            var made = new List<GameObject>();
            // The file is deleted so that its existence only reflects what this test writes.
            File.Delete(path);
            interval.Value = 5f;
            try
            {
                // More than one whole interval passes with no Run object, and no file may appear.
                Play(5.2f);
                Assert.False(File.Exists(path));

                NetworkServer.active = true;
                SceneCatalog.mostRecentSceneDef = new SceneDef { cachedName = "golemplains" };
                // The baselines plus what is created below give the counts expected in the line.
                int players = NetworkUser.readOnlyInstancesList.Count + 2;
                int enemies = TeamComponent.GetTeamMembers(TeamIndex.Monster).Count + 3;
                int projectiles = InstanceTracker.GetInstancesList<ProjectileController>().Count + 1;
                made.Add(new GameObject("Run", typeof(Run)));
                // Two stages cleared is written as stage number 3.
                made[0].GetComponent<Run>().stageClearCount = 2;
                for (int i = 0; i < 2; i++) made.Add(new GameObject("Player", typeof(NetworkUser)));
                for (int i = 0; i < 4; i++)
                {
                    made.Add(new GameObject("Body", typeof(TeamComponent)));
                    // Three of the four bodies are monsters, and the one player body is not
                    // counted as an enemy.
                    made[made.Count - 1].GetComponent<TeamComponent>().teamIndex = i < 3 ? TeamIndex.Monster : TeamIndex.Player;
                }
                made.Add(new GameObject("Projectile", typeof(ProjectileController)));

                Engine.Frame(0.025f);   // the run's first frame only starts the window
                // The clock starts after the run's first frame, so the measured seconds cover the
                // same window the log averages over.
                float start = Time.realtimeSinceStartup;
                // Origins are a unit apart, so none of the 100 effects merge, and the 40
                // transmitted ones are counted once each.
                for (int i = 0; i < 60; i++) EffectManager.SpawnEffect((EffectIndex)1, new EffectData { origin = new Vector3(i, 50f, 0f) }, false);
                for (int i = 0; i < 40; i++) EffectManager.SpawnEffect((EffectIndex)1, new EffectData { origin = new Vector3(i, 60f, 0f) }, true);
                // Both sounds finish well within the interval, so by the time the line is written
                // they are counted as pooled, not playing.
                PointSoundManager.EmitSoundLocal(new AkEventIdArg(201), new Vector3(500f, 0f, 0f));
                PointSoundManager.EmitSoundLocal(new AkEventIdArg(202), new Vector3(600f, 0f, 0f));
                int frames = 0;
                // The loop stops once the line is written, with 400 frames as the cap.
                while (!File.Exists(path) && frames < 400)
                {
                    // Frame 10 is the slowest: 0.5 s gives a 500 ms worst frame and a 2.0 FPS 1%
                    // low.
                    float dt = frames == 10 ? 0.5f : 0.025f;
                    Engine.Frame(dt);
                    frames++;
                }
                float seconds = Time.realtimeSinceStartup - start;

                string[] lines = File.ReadAllLines(path);
                // A header and exactly one data line.
                Assert.Equal(2, lines.Length);
                Assert.Equal("time,rofVersion,role,players,stage,stageNumber,runMinutes,avgFps,onePercentLowFps,worstFrameMs,"
                    + "enemies,projectiles,effectsDrawnPerSec,soundEmittersPlaying,soundEmittersPooled", lines[0]);
                string[] c = lines[1].Split(',');
                // Column 0, the time, is skipped. A run of about 5 s is 0.08 minutes, written to
                // one decimal as 0.1.
                Assert.Equal(new[] { Plugin.PluginVersion, "host", players.ToString(), "golemplains", "3", "0.1" }, c[1..7]);
                float avg = float.Parse(c[7], CultureInfo.InvariantCulture);
                // The average FPS must be within 3% of the frames counted over the real seconds
                // measured.
                Assert.InRange(avg, frames / seconds * 0.97f, frames / seconds * 1.03f);
                // fewer than 200 frames: the 1% low is the one slowest frame, 0.5 s
                Assert.Equal(new[] { "2.0", "500", enemies.ToString(), projectiles.ToString() }, c[8..12]);
                // 100 effects drawn, the 40 sent ones counted once, as the host plays them
                Assert.InRange(int.Parse(c[12]), 100f / seconds - 1f, 100f / seconds + 1f);
                // Pooled must equal every AkGameObj alive, and none may be playing.
                Assert.Equal(new[] { "0", Object.FindObjectsOfType<AkGameObj>().Length.ToString() }, c[13..15]);
                Assert.True(int.Parse(c[14]) >= 2);
            }
            finally
            {
                interval.Value = 30f;
                NetworkServer.active = wasServer;
                SceneCatalog.mostRecentSceneDef = null;
                // Destroy takes effect at the end of a frame, hence the frame stepped after it.
                foreach (var go in made) Object.Destroy(go);
                GameFixture.Frames(1);
            }
        }
    }
}
