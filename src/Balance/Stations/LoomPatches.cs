/*
 * Harmony patches on a loom type that is looked up by name at runtime. The prefix reads whether
 * the weave was finished before OnInteract, gates the call through StationRules.AllowInteract and
 * passes that finished state to the postfix through __state. The postfix then compares it with the
 * state after the call, so wear happens only on the interaction that completes a cloth.
 */
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;

namespace IxdeTo.Balance.Stations;

/// <summary>
/// The Weavers' Crafts loom keeps the mod's own rules: these are layered with the ownership
/// gate and the wear ticks.
/// </summary>
[HarmonyPatch]
public static class LoomPatches
{
    private const string LoomType = "WeaversCraft.BlockEntityLoom";

    /// <summary>
    /// Harmony skips the whole class when the loom type is not loaded, so the mod still runs
    /// without it.
    /// </summary>
    public static bool Prepare() => AccessTools.TypeByName(LoomType) != null;

    public static MethodBase TargetMethod() => AccessTools.Method($"{LoomType}:OnInteract");

    public static bool Prefix(BlockEntity __instance, IPlayer byPlayer, out bool __state, ref bool __result)
    {
        // The same before-call value also goes to AllowInteract as its third argument.
        __state = IsFinished(__instance);
        if (StationRules.AllowInteract(__instance.GetBehavior<BEBehaviorOwnedStation>(), byPlayer, __state))
        {
            return true;
        }

        // Skipping the original with a false result leaves the loom untouched.
        __result = false;
        return false;
    }

    /// <summary>
    /// Finishing a cloth wears the loom once. An interaction that leaves the weave unfinished
    /// wears nothing.
    /// </summary>
    public static void Postfix(BlockEntity __instance, IPlayer byPlayer, bool __state)
    {
        if (__state || !IsFinished(__instance))
        {
            return;
        }

        if (__instance.GetBehavior<BEBehaviorOwnedStation>() is { } station)
        {
            // A null player gives a null UID, which is passed on to IsOwner unchanged.
            station.Wear(automated: false, station.IsOwner(byPlayer?.PlayerUID));
        }
    }

    private static bool IsFinished(BlockEntity loom) =>
        Traverse.Create(loom).Property("IsFinished").GetValue<bool>();
}
