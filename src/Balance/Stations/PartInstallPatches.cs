/*
 * Wraps TryAddPart on the pulverizer and, when they are loaded, on two woodworking block entities.
 * The prefix and postfix share a tuple through __state. The installed-part keys recorded before
 * the call are diffed against those found afterwards, and OnPartInstalled receives each new key
 * with the stack the player offered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent.Mechanics;

namespace IxdeTo.Balance.Stations;

/// <summary>
/// Hands a machine part's baseline to the machine's behaviour when it is put in.
/// Before `TryAddPart` runs, the parts the behaviour sees installed and the offered stack are
/// remembered; afterwards each part that was not installed before is reported with that stack.
/// </summary>
[HarmonyPatch]
public static class PartInstallPatches
{
    /// <summary>
    /// Types that are not loaded, and types with no TryAddPart, drop out, so only methods that
    /// exist are patched.
    /// </summary>
    public static IEnumerable<MethodBase> TargetMethods() => new[]
    {
        typeof(BEPulverizer),
        AccessTools.TypeByName("ImmersiveWoodworking.BlockEntitySawmill"),
        AccessTools.TypeByName("ImmersiveWoodworking.BlockEntityChopper"),
    }.Where(type => type != null).Select(type => AccessTools.Method(type, "TryAddPart"))
        .Where(method => method != null);

    public static void Prefix(BlockEntity __instance, ItemSlot slot, out (string[] Keys, ItemStack Stack) __state)
    {
        var station = __instance.GetBehavior<BEBehaviorOwnedStation>();
        // The stack is cloned so the postfix sees it as offered, whatever later happens to the
        // slot. Keys are null when the machine has no owned-station behaviour.
        __state = (station?.InstalledParts.Select(part => part.Key).ToArray(), slot?.Itemstack?.Clone());
    }

    public static void Postfix(BlockEntity __instance, (string[] Keys, ItemStack Stack) __state)
    {
        // With no behaviour recorded beforehand, there is nothing to compare against.
        if (__state.Keys is null)
        {
            return;
        }

        var station = __instance.GetBehavior<BEBehaviorOwnedStation>();
        // For example, a pulverizer with {axle} before and {axle, pounderL} after reports only
        // pounderL. The list is materialized before any reporting begins.
        foreach (var part in station.InstalledParts.Where(part => !__state.Keys.Contains(part.Key)).ToList())
        {
            station.OnPartInstalled(part.Key, __state.Stack);
        }
    }
}
