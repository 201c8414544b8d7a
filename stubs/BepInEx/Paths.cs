// Stand-in for BepInEx's folder layout (BepInEx.Paths), which can't be had here. The host sets the game's executable.
using System.IO;

namespace BepInEx
{
    public static partial class Paths
    {
        public static string ExecutablePath { get; private set; }
        public static string ProcessName { get; private set; }
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath { get; private set; }
        public static string PluginPath { get; private set; }
        public static string PatcherPluginPath { get; private set; }
        public static string ConfigPath { get; private set; }
        public static string CachePath { get; private set; }

        public static void SetExecutablePath(string executablePath)
        {
            ExecutablePath = Path.GetFullPath(executablePath);
            ProcessName = Path.GetFileNameWithoutExtension(ExecutablePath);
            GameRootPath = Path.GetDirectoryName(ExecutablePath);
            BepInExRootPath = Path.Combine(GameRootPath, "BepInEx");
            PluginPath = Path.Combine(BepInExRootPath, "plugins");
            PatcherPluginPath = Path.Combine(BepInExRootPath, "patchers");
            ConfigPath = Path.Combine(BepInExRootPath, "config");
            CachePath = Path.Combine(BepInExRootPath, "cache");
            // BepInEx's Paths sets no Unity value; in Unity, Application.dataPath is read-only and
            // supplied by the engine.
            UnityEngine.Application.dataPath = Path.Combine(GameRootPath, ProcessName + "_Data");
        }
    }
}
