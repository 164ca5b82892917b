/*
 * Postfixes GetDrops on the pulverizer block and, when they are loaded, on the sawmill and chopper
 * blocks. The block's owned-station behaviour gets the drops the original produced and returns the
 * array that replaces them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace IxdeTo.Balance.Stations;

/// <summary>
/// Smashing a machine rolls the parts it carries: the owned-station behaviour rewrites the
/// machine's drops.
/// </summary>
[HarmonyPatch]
public static class PartDropPatches
{
    // Only a GetDrops the type declares itself, so inherited ones stay with the base class.
    public static IEnumerable<MethodBase> TargetMethods() => new[]
    {
        typeof(BlockPulverizer),
        AccessTools.TypeByName("ImmersiveWoodworking.BlockSawmill"),
        AccessTools.TypeByName("ImmersiveWoodworking.BlockChopper"),
    }.Where(type => type != null).Select(type => AccessTools.DeclaredMethod(type, "GetDrops"))
        .Where(method => method != null);

    public static void Postfix(Block __instance, IWorldAccessor world, BlockPos pos, IPlayer byPlayer,
        float dropQuantityMultiplier, ref ItemStack[] __result)
    {
        // Blocks without the behaviour keep their drops unchanged. The drop multiplier is passed
        // on so part scrap can scale like the machine's own drops.
        if (__instance.GetBehavior<BlockBehaviorOwnedStation>() is { } station)
        {
            __result = station.ApplyToDrops(world, pos, byPlayer, __result, dropQuantityMultiplier);
        }
    }
}
