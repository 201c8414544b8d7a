using System.Collections.Generic;
using HarmonyLib;
using RoR2.Audio;
using UnityEngine;

namespace RiskOfFrames;

/// Busy fights can play the same one-shot from several emitters at once.
/// Wwise plays every overlapping copy, so the sound only gets louder and
/// costs more. A local point sound is skipped when an identical one was
/// already accepted in the same frame. Identical means the same event and
/// the same 2 m position cell. Sounds are matched by event id, or by name
/// through its id. Any other sound, including the same sound in a later
/// frame, plays untouched. To revert: uncheck in the menu.
internal sealed class MergeDuplicateSounds : Feature
{
    private static MergeDuplicateSounds? instance;
    private static int frame = -1;
    /// <summary>
    /// Key is event id plus position divided into 2 m cells. Points at x 3.9 and 4.1 fall in
    /// different cells and both play.
    /// </summary>
    private static readonly HashSet<(uint, int, int, int)> seen = new();

    public override string Name => "Merge Duplicate Sounds";

    public override string Description =>
        "Play the same sound only once per frame within 2 m (identical " +
        "overlapping copies just add loudness and cost).";

    public override void Install(Harmony harmony)
    {
        instance = this;
        var byId = AccessTools.Method(typeof(PointSoundManager), "EmitSoundLocal",
            new[] { typeof(AkEventIdArg), typeof(Vector3) });
        var byName = AccessTools.Method(typeof(PointSoundManager), "EmitSoundLocal",
            new[] { typeof(string), typeof(Vector3) });
        if (byId == null || byName == null)
        {
            Disable("PointSoundManager layout changed");
            return;
        }
        harmony.Patch(byId,
            prefix: new HarmonyMethod(typeof(MergeDuplicateSounds), nameof(ByIdPrefix)));
        harmony.Patch(byName,
            prefix: new HarmonyMethod(typeof(MergeDuplicateSounds), nameof(ByNamePrefix)));
    }

    // A skipped sound returns 0 (no playing id).
    private static bool ByIdPrefix(AkEventIdArg akEventId, Vector3 position, ref uint __result) =>
        Allow(akEventId.id, position, ref __result);

    private static bool ByNamePrefix(string soundEventName, Vector3 position, ref uint __result)
    {
        // A null name goes to vanilla unchanged.
        if (soundEventName == null) return true;
        return Allow(AkSoundEngine.GetIDFromString(soundEventName), position, ref __result);
    }

    private static bool Allow(uint id, Vector3 position, ref uint __result)
    {
        // An id of 0 is never merged.
        if (instance == null || !instance.Enabled || id == 0) return true;
        // The set is only reset when a sound arrives in a new frame, so it holds at most one
        // frame's sounds.
        if (frame != Time.frameCount)
        {
            frame = Time.frameCount;
            seen.Clear();
        }
        if (seen.Add((id,
            Mathf.FloorToInt(position.x * 0.5f),
            Mathf.FloorToInt(position.y * 0.5f),
            Mathf.FloorToInt(position.z * 0.5f))))
            return true;
        RofStats.SoundsMerged++;
        // The skipped call returns 0, the no-playing id.
        __result = 0;
        return false;
    }
}
