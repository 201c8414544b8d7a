using System.Runtime.CompilerServices;
using HarmonyLib;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace RiskOfFrames;

/// Inventory.MyFixedUpdate runs RefreshInventoryStateServer every physics
/// step. On the host, inventories whose master is not a player (enemies,
/// drones, minions) get that refresh only on every 4th physics step, with a
/// per-inventory offset. Skipped steps keep the last computed state.
/// Player inventories and inventories without a master are refreshed every
/// step, and clients are untouched. The player test is cached per inventory.
/// To revert: uncheck in the menu.
internal sealed class LeanerInventoryUpdates : Feature
{
    private const int Interval = 4;

    private sealed class Info
    {
        public bool player;
        public int phase;
    }

    private static readonly ConditionalWeakTable<Inventory, Info> infos = new();
    private static LeanerInventoryUpdates? instance;
    /// <summary>
    /// Refreshes are only throttled when called from the physics step of that same inventory;
    /// direct calls from elsewhere always run.
    /// </summary>
    private static Inventory? inStep;

    public override string Name => "Leaner Inventory Updates";

    public override string Description =>
        "Host: non-player inventories refresh equipment state every 4th " +
        "physics step instead of every step (recharges may finish up to " +
        "50 ms later). Players unchanged.";

    public override void Install(Harmony harmony)
    {
        instance = this;
        harmony.Patch(
            AccessTools.Method(typeof(Inventory), "MyFixedUpdate"),
            prefix: new HarmonyMethod(typeof(LeanerInventoryUpdates), nameof(StepPrefix)),
            finalizer: new HarmonyMethod(typeof(LeanerInventoryUpdates), nameof(StepFinalizer)));
        harmony.Patch(
            AccessTools.Method(typeof(Inventory), "RefreshInventoryStateServer"),
            prefix: new HarmonyMethod(typeof(LeanerInventoryUpdates), nameof(RefreshPrefix)));
    }

    private static void StepPrefix(Inventory __instance) => inStep = __instance;
    /// <summary>
    /// A finalizer clears the marker even if the step throws, so a stale inventory is never left
    /// marked.
    /// </summary>
    private static void StepFinalizer() => inStep = null;

    private static bool RefreshPrefix(Inventory __instance)
    {
        if (instance == null || !instance.Enabled ||
            !ReferenceEquals(__instance, inStep) || !NetworkServer.active) return true;
        var info = infos.GetValue(__instance, Create);
        if (info.player) return true;
        // Converts fixed time into a step count. With a 0.02 s step at 10.00 s this is 500; an
        // inventory with offset 0 refreshes on 500, 504, 508.
        var step = Mathf.RoundToInt(Time.fixedTime / Time.fixedDeltaTime);
        if ((step + info.phase) % Interval == 0) return true;
        RofStats.InventoryRefreshesSkipped++;
        return false;
    }

    private static Info Create(Inventory inventory)
    {
        var master = inventory.GetComponent<CharacterMaster>();
        return new Info
        {
            player = !master || master.playerCharacterMasterController,
            phase = (inventory.GetInstanceID() & int.MaxValue) % Interval,
        };
    }
}
