/*
 * Forwards Unity's per-frame callbacks to every enabled plugin feature and runs the plugin's early
 * startup tweaks each frame until loading finishes.
 */
using UnityEngine;

namespace RiskOfFrames;

internal sealed class FrameDriver : MonoBehaviour
{
    private int framesSinceLoaded = -1;

    private void Start()
    {
        foreach (var feature in Plugin.Features)
            feature.Refresh();
    }

    private void Update()
    {
        if (framesSinceLoaded < 2)
        {
            // The increment runs only on frames where loading has finished, so starting from -1
            // the third such frame reaches 2 and the save flush and final tweak happen exactly
            // once.
            if (RoR2.RoR2Application.loadFinished && ++framesSinceLoaded == 2)
            {
                Plugin.FlushEarlyConfigSaves();
                Plugin.EarlyStartupTweaks(end: true);
            }
            else
            {
                Plugin.EarlyStartupTweaks(end: false);
            }
        }

        foreach (var feature in Plugin.Features)
        {
            if (!feature.Enabled) continue;
            // A failing feature is logged under its name and the loop moves on to the rest.
            try { feature.Update(); }
            catch (System.Exception e) { Plugin.Log.LogError($"{feature.Name}.Update: {e}"); }
        }
    }

    private void LateUpdate()
    {
        foreach (var feature in Plugin.Features)
        {
            if (!feature.Enabled) continue;
            try { feature.LateUpdate(); }
            catch (System.Exception e) { Plugin.Log.LogError($"{feature.Name}.LateUpdate: {e}"); }
        }
    }
}
