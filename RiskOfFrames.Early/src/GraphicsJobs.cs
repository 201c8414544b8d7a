using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;

namespace RiskOfFrames.Early {
    /// <summary>
    /// Switches Unity's graphics jobs (<c>gfx-enable-gfx-jobs=1</c>) in the game's
    /// <c>boot.config</c>. The setting is read when the runtime starts, so the change takes
    /// effect at the next launch. When enabling, the original file is backed up once and the
    /// previous state of the line is remembered; when disabled again, that state is restored.
    /// Failing to do either simply leaves boot.config as it was.
    /// </summary>
    internal static class GraphicsJobs {
        private const string Key = "gfx-enable-gfx-jobs";
        private const string Line = Key + "=1";

        public static void Apply(bool enabled) {
            try {
                string file = Path.Combine(Path.Combine(Paths.GameRootPath, Paths.ProcessName + "_Data"), "boot.config");
                string state = Path.Combine(Paths.CachePath, "RiskOfFrames-bootconfig.txt");
                if (!File.Exists(file)) return;
                List<string> lines = File.ReadAllLines(file).ToList();
                // The key is matched after trimming, so an existing line with any value is found
                // and reused instead of a second one being added.
                int index = lines.FindIndex(l => l.Trim().StartsWith(Key + "=", StringComparison.Ordinal));
                if (enabled) {
                    // Already enabled: the backup and state file are left as they are, so the
                    // first remembered state is kept.
                    if (index >= 0 && lines[index].Trim() == Line) return;
                    string backup = file + ".rof-backup";
                    // The backup is written only once, so it always holds the file before the
                    // first change.
                    if (!File.Exists(backup)) File.Copy(file, backup);
                    string previous;
                    if (index >= 0) { previous = "replaced:" + lines[index]; lines[index] = Line; }
                    else { previous = "added"; lines.Add(Line); }
                    File.WriteAllLines(file, lines.ToArray());
                    Directory.CreateDirectory(Path.GetDirectoryName(state));
                    // The state records how to undo the change: the exact old line, or that the
                    // line was added.
                    File.WriteAllText(state, previous);
                    EarlyPatcher.Log.LogInfo("Graphics jobs: enabled in boot.config; takes effect at the next launch");
                } else if (File.Exists(state)) {
                    string previous = File.ReadAllText(state).Trim();
                    // Restored only if the line is still what was written; a value changed by
                    // someone else in the meantime is left alone.
                    if (index >= 0 && lines[index].Trim() == Line) {
                        if (previous.StartsWith("replaced:", StringComparison.Ordinal)) lines[index] = previous.Substring("replaced:".Length);
                        else lines.RemoveAt(index);
                        File.WriteAllLines(file, lines.ToArray());
                    }
                    // The state is removed even when nothing was restored, so a later enable
                    // records afresh.
                    File.Delete(state);
                    EarlyPatcher.Log.LogInfo("Graphics jobs: removed from boot.config; back to normal at the next launch");
                }
            } catch (Exception ex) {
                EarlyPatcher.Log.LogWarning("Graphics jobs: could not update boot.config: " + ex.Message);
            }
        }
    }
}
