/*
 * Harmony prefixes stop the physics-step updates of projectile ghosts and projectile network
 * transforms and queue each instance in a set, so several physics steps in one rendered frame
 * collapse to a single entry. The feature's Update and LateUpdate then replay the original methods
 * once per frame. On clients, display-only network transforms skip that replay and are instead
 * snapped to their interpolated pose. A host with no remote clients drops the network step
 * entirely, and all server-driven projectiles are resent from their transforms when a client
 * connects or the feature is disabled.
 */
using System.Collections.Generic;
using HarmonyLib;
using RoR2;
using RoR2.Projectile;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfFrames;

internal sealed class ProjectileTickDedupe : Feature
{
    /// <summary>
    /// Static handle that lets the static prefixes reach the queues; it is assigned in Install.
    /// </summary>
    private static ProjectileTickDedupe instance;

    /// <summary>
    /// Each set removes duplicates within a frame. Its paired list takes a snapshot so the set can
    /// be cleared before replaying, and both are emptied after every pass and reused.
    /// </summary>
    private readonly HashSet<ProjectileGhostController> pendingGhosts = new();
    private readonly List<ProjectileGhostController> ghostBuffer = new();
    private readonly HashSet<ProjectileNetworkTransform> pendingNetwork = new();
    private readonly List<ProjectileNetworkTransform> networkBuffer = new();
    private readonly HashSet<ProjectileNetworkTransform> pendingInterpolation = new();
    private readonly List<ProjectileNetworkTransform> interpolationBuffer = new();
    /// <summary>
    /// While a flag is set, the matching prefix lets the original method run, so the replay is not
    /// queued again.
    /// </summary>
    private bool runningGhosts, runningNetwork;
    /// <summary>
    /// Set when a network update was dropped for lack of remote clients, so positions must be
    /// resent once one connects.
    /// </summary>
    private bool skippedNetworkWhileAlone;

    /// <summary>
    /// Calls through these delegates reach the patched methods, which is why the running flags are
    /// needed.
    /// </summary>
    private static readonly System.Action<ProjectileGhostController> ghostFixedUpdate =
        AccessTools.MethodDelegate<System.Action<ProjectileGhostController>>(
            AccessTools.Method(typeof(ProjectileGhostController), "FixedUpdate"), null, true);
    private static readonly System.Action<ProjectileNetworkTransform, float> networkFixedUpdate =
        AccessTools.MethodDelegate<System.Action<ProjectileNetworkTransform, float>>(
            AccessTools.Method(typeof(ProjectileNetworkTransform), "MyFixedUpdate"), null, true);
    private static readonly AccessTools.FieldRef<ProjectileNetworkTransform, bool> hasEffectiveAuthorityRef =
        AccessTools.FieldRefAccess<ProjectileNetworkTransform, bool>("hasEffectiveAuthority");
    private static readonly AccessTools.FieldRef<ProjectileNetworkTransform, Rigidbody> rbRef =
        AccessTools.FieldRefAccess<ProjectileNetworkTransform, Rigidbody>("rb");
    private static readonly AccessTools.FieldRef<ProjectileNetworkTransform, NetworkLerpedVector3>
        interpolatedPositionRef = AccessTools.FieldRefAccess<ProjectileNetworkTransform, NetworkLerpedVector3>("interpolatedPosition");
    private static readonly AccessTools.FieldRef<ProjectileNetworkTransform, NetworkLerpedQuaternion>
        interpolatedRotationRef = AccessTools.FieldRefAccess<ProjectileNetworkTransform, NetworkLerpedQuaternion>("interpolatedRotation");

    public override string Name => "Projectile Per-Frame Updates";

    public override string Description =>
        "Update projectile visuals and the host's projectile network positions once per rendered frame instead of once per physics step (and skip the network part entirely in single player). Big win in projectile-heavy late game; looks identical.";

    public override void Install(Harmony harmony)
    {
        instance = this;
        // Priority.First puts this prefix ahead of other prefixes on the method, and returning
        // false skips the original.
        harmony.Patch(AccessTools.Method(typeof(ProjectileGhostController), "FixedUpdate"),
            prefix: new HarmonyMethod(typeof(ProjectileTickDedupe), nameof(GhostFixedUpdatePrefix)) { priority = Priority.First });
        harmony.Patch(AccessTools.Method(typeof(ProjectileNetworkTransform), "MyFixedUpdate"),
            prefix: new HarmonyMethod(typeof(ProjectileTickDedupe), nameof(NetworkFixedUpdatePrefix)));
        NetworkManagerSystem.onServerConnectGlobal += OnClientConnected;
    }

    private static bool GhostFixedUpdatePrefix(ProjectileGhostController __instance)
    {
        if (instance == null || !instance.Enabled || instance.runningGhosts) return true;
        instance.pendingGhosts.Add(__instance);
        return false;
    }

    public override void LateUpdate()
    {
        RunDeferredInterpolation();
        // Deferred interpolation runs even when no ghosts are pending.
        if (pendingGhosts.Count == 0) return;
        ghostBuffer.AddRange(pendingGhosts);
        pendingGhosts.Clear();
        runningGhosts = true;
        try
        {
            foreach (var ghost in ghostBuffer)
            {
                if (!ghost || !ghost.isActiveAndEnabled) continue; // destroyed or disabled while pending
                // Each ghost gets its own try, so one failure does not stop the others.
                try { ghostFixedUpdate(ghost); }
                catch (System.Exception e) { Plugin.Log.LogDebug($"ghost update failed: {e.Message}"); }
            }
        }
        finally
        {
            // The finally block resets the flag and buffer even when an update throws.
            runningGhosts = false;
            ghostBuffer.Clear();
        }
    }

    private static bool NetworkFixedUpdatePrefix(ProjectileNetworkTransform __instance)
    {
        if (instance == null || !instance.Enabled || instance.runningNetwork) return true;
        if (IsDisplayOnlyInterpolation(__instance))
        {
            instance.pendingInterpolation.Add(__instance);
            RofStats.ClientInterpolationsSkipped++;
            return false;
        }
        // Projectiles with local-player authority, or non-server instances that are not
        // display-only, keep their per-step update.
        if (__instance.checkForLocalPlayerAuthority || !__instance.isServer) return true;
        // With no remote client to send to, the update is dropped rather than queued.
        if (!HasRemoteClients()) { instance.skippedNetworkWhileAlone = true; return false; }
        instance.pendingNetwork.Add(__instance);
        return false;
    }

    public override void Update()
    {
        if (pendingNetwork.Count == 0) return;
        networkBuffer.AddRange(pendingNetwork);
        pendingNetwork.Clear();
        // The single replay per frame uses one physics-step delta, not the frame's elapsed time.
        var deltaTime = Time.fixedDeltaTime;
        runningNetwork = true;
        try
        {
            foreach (var pnt in networkBuffer)
            {
                if (!pnt || !pnt.isActiveAndEnabled) continue;
                networkFixedUpdate(pnt, deltaTime);
            }
        }
        finally
        {
            runningNetwork = false;
            networkBuffer.Clear();
        }
    }

    private static bool IsDisplayOnlyInterpolation(ProjectileNetworkTransform pnt)
    {
        // Returns false when this instance owns the projectile: effective authority when
        // local-player authority is checked, otherwise being the server.
        if (!(pnt.checkForLocalPlayerAuthority ? !hasEffectiveAuthorityRef(pnt) : !pnt.isServer)) return false;
        var rb = rbRef(pnt);
        // A projectile without a rigidbody, or with collisions off, only needs its displayed pose.
        return !rb || !rb.detectCollisions;
    }

    private void RunDeferredInterpolation()
    {
        if (pendingInterpolation.Count == 0) return;
        interpolationBuffer.AddRange(pendingInterpolation);
        pendingInterpolation.Clear();
        try
        {
            foreach (var pnt in interpolationBuffer)
            {
                if (!pnt || !pnt.isActiveAndEnabled) continue;
                // The transform and rigidbody are set to the current interpolated position and
                // rotation once per frame, in place of per-step interpolation.
                var position = interpolatedPositionRef(pnt).GetCurrentValue(false);
                var rotation = interpolatedRotationRef(pnt).GetCurrentValue(false);
                pnt.transform.SetPositionAndRotation(position, rotation);
                var rb = rbRef(pnt);
                if (rb)
                {
                    rb.position = position;
                    rb.rotation = rotation;
                }
            }
        }
        finally { interpolationBuffer.Clear(); }
    }

    private static bool HasRemoteClients()
    {
        var connections = NetworkServer.connections;
        for (var i = 0; i < connections.Count; i++)
            if (connections[i] != null && !Util.ConnectionIsLocal(connections[i])) return true;
        return false;
    }

    private void OnClientConnected(NetworkConnection conn)
    {
        // The flag is cleared before resyncing, so later connects trigger no resync until another
        // update is skipped.
        if (!skippedNetworkWhileAlone || !NetworkServer.active) return;
        skippedNetworkWhileAlone = false;
        ResyncAll();
    }

    private static void ResyncAll()
    {
        var controllers = InstanceTracker.GetInstancesList<ProjectileController>();
        for (var i = 0; i < controllers.Count; i++)
            if (controllers[i] && controllers[i].TryGetComponent<ProjectileNetworkTransform>(out var pnt) && !pnt.checkForLocalPlayerAuthority)
                pnt.SetValuesFromTransform();
    }

    protected override void OnDisabled()
    {
        // Drains every queue so nothing waits on a replay that will no longer happen.
        LateUpdate();
        Update();
        if (skippedNetworkWhileAlone && NetworkServer.active)
        {
            skippedNetworkWhileAlone = false;
            ResyncAll();
        }
    }
}
