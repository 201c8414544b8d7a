using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using RiskOfFrames;
using UnityEngine;
using Xunit;

namespace RiskOfFrames.Tests
{
    // The game as the example starts it, in this process: a new game folder, the plugin put on a GameObject the way the
    // chainloader does (so Plugin.Awake runs), then the stand-in game started up until loading has finished.
    public sealed class GameFixture : IDisposable
    {
        public string Root { get; } = Path.Combine(Path.GetTempPath(), "rof-game-" + Guid.NewGuid().ToString("N"));

        public GameFixture()
        {
            Paths.SetExecutablePath(Path.Combine(Root, "Risk of Rain 2.exe"));
            foreach (string dir in new[] { Paths.PluginPath, Paths.ConfigPath, Paths.CachePath, Application.streamingAssetsPath })
                Directory.CreateDirectory(dir);
            // the other mods are loaded before any plugin starts, as the chainloader loads every plugin assembly first
            Assembly.Load("CustomEmotesAPI");
            Assembly.Load("RoR2BepInExPack");
            new GameObject("renrovan.RiskOfFrames").AddComponent<Plugin>();
            new GameObject("RoR2Application").AddComponent<RoR2.RoR2Application>();
            for (int i = 0; i < 100000 && !RoR2.RoR2Application.loadFinished; i++) Engine.Frame();
            Frames(3);
        }

        public void Dispose() => Directory.Delete(Root, true);

        internal static Feature Feature(string name) => Plugin.Features.First(f => f.Name == name);

        public static void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Engine.Frame(deltaTime);
        }
    }

    [CollectionDefinition("game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }

    // Launches the example host as a child process on a game folder: one launch of the game.
    public static class Launch
    {
        private static readonly string ExampleDll = typeof(Launch).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .First(a => a.Key == "ExampleDll").Value;

        public static string NewGameFolder() => Path.Combine(Path.GetTempPath(), "rof-launch-" + Guid.NewGuid().ToString("N"));

        public static string Run(string gameFolder, int frames = 10)
        {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (string arg in new[] { ExampleDll, gameFolder, frames.ToString() }) start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            Assert.True(process.ExitCode == 0, output + error.Result);
            return output + error.Result;
        }

        public static string Config(string gameFolder) => Path.Combine(gameFolder, "BepInEx", "config", "renrovan.RiskOfFrames.cfg");

        // Sets "Key = value" in the mod's config file, as a user editing it between launches.
        public static void SetConfig(string gameFolder, string key, string value)
        {
            string path = Config(gameFolder);
            var lines = File.ReadAllLines(path).Select(l => l.StartsWith(key + " =") ? key + " = " + value : l);
            File.WriteAllLines(path, lines);
        }
    }
}
