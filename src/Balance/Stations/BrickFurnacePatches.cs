/*
 * Optional Harmony patches for the IndustrialStory brick furnace and smelters, whose types are
 * found by name. Each nested class skips itself through Prepare when its type is absent. The
 * chimney on top of the furnace is tracked as a station part under ChimneyKey. Placing the chimney
 * records the held stack, smelters refuse a worn chimney, and breaking the furnace removes the
 * chimney and drops it with the durability the station computes. Use of the furnace follows the
 * station rules, and each successful refuel wears the station.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using IxdeTo.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Stations;

public static class BrickFurnacePatches
{
    // IndustrialStory is optional: the furnace patches load only with it.
    public const string ChimneyKey = "chimney";

    /// <summary>
    /// Looked up by name on every access, and null when the mod is not loaded.
    /// </summary>
    static Type Furnace => AccessTools.TypeByName("IndustrialStory.BlockEntityBrickFurnace");
    static Type FurnaceBlock => AccessTools.TypeByName("IndustrialStory.BlockBrickFurnace");

    static bool HasChimney(BEBehaviorOwnedStation station)
    {
        // False for a null station as well as for a station without a chimney part.
        return station?.InstalledParts.Any(part => part.Key == ChimneyKey) == true;
    }

    // A chimney placed on the furnace is fitted as a station part.
    [HarmonyPatch]
    public static class PlaceChimney
    {
        static bool Prepare() => FurnaceBlock != null;

        static MethodBase TargetMethod()
        {
            return AccessTools.Method(FurnaceBlock, "TryPlaceAbove");
        }

        /// <summary>
        /// Clones the held stack before the original runs, so the postfix sees the stack as it was
        /// before placement.
        /// </summary>
        static void Prefix(ItemStack heldStack, out ItemStack __state)
        {
            __state = heldStack?.Clone();
        }

        static void Postfix(IWorldAccessor world, BlockPos pos, bool __result, ItemStack __state)
        {
            // Only a successful placement on the server records the part.
            if (!__result || world.Side != EnumAppSide.Server) return;

            var station = StationRules.Get(world, pos);

            if (!HasChimney(station)) return;

            station.OnPartInstalled(ChimneyKey, __state);
        }
    }

    // Smelters refuse a worn chimney.
    [HarmonyPatch]
    public static class RefuseWornChimney
    {
        static bool Prepare() => FurnaceBlock != null;

        static IEnumerable<MethodBase> TargetMethods()
        {
            // Smelter types or methods that cannot be found are dropped, so the patch targets only
            // what exists.
            return new[] { "BlockSmallSmelter", "BlockDistillationSmelter", "BlockRetortSmelter" }
                .Select(name => AccessTools.TypeByName("IndustrialStory." + name))
                .Where(type => type != null)
                .Select(type => AccessTools.Method(type, "TryPlaceAbove"))
                .Where(method => method != null);
        }

        static bool Prefix(ItemStack heldStack, ref bool __result)
        {
            if (!StationRules.Enabled) return true;
            // When the system is disabled or the held stack is not worn, placement proceeds;
            // otherwise it fails without running the original.
            if (!BlockBehaviorFusedPart.IsWorn(heldStack)) return true;

            __result = false;
            return false;
        }
    }

    // Breaking the furnace takes the chimney down and drops it with its remaining durability.
    [HarmonyPatch]
    public static class BreakChimney
    {
        static bool Prepare() => FurnaceBlock != null;

        static MethodBase TargetMethod()
        {
            return AccessTools.DeclaredMethod(FurnaceBlock, "OnBlockBroken");
        }

        /// <summary>
        /// Runs as a prefix so the station and its part data can still be read before the furnace
        /// block goes.
        /// </summary>
        static void Prefix(IWorldAccessor world, BlockPos pos, IPlayer byPlayer)
        {
            if (world.Side != EnumAppSide.Server || !StationRules.Enabled) return;

            var station = StationRules.Get(world, pos);

            if (!HasChimney(station)) return;

            var at = pos.UpCopy();
            var block = world.BlockAccessor.GetBlock(at);
            // The chimney's durability is taken before the chimney block is cleared.
            float durability = station.PartDurabilityAfterBreak(ChimneyKey, byPlayer);

            // Removes the chimney block.
            world.BlockAccessor.SetBlock(0, at);

            // A chimney with no durability left is removed without dropping anything.
            if (durability <= 0) return;

            // Drops the north-facing variant, falling back to the broken block itself when that
            // variant does not exist.
            var dropBlock = world.GetBlock(block.CodeWithVariant("side", "north")) ?? block;
            var itemStack = new ItemStack(dropBlock);

            // Rounded up, so 12.3 remaining gives 13.
            dropBlock.SetDurability(itemStack, (int)Math.Ceiling(durability));
            world.SpawnItemEntity(itemStack, at.ToVec3d().Add(0.5, 0.25, 0.5));
        }
    }

    // Using the furnace follows the station rules.
    [HarmonyPatch]
    public static class Interact
    {
        static bool Prepare() => Furnace != null;

        static MethodBase TargetMethod()
        {
            return AccessTools.DeclaredMethod(Furnace, "OnPlayerRightClick");
        }

        static bool Prefix(BlockEntity __instance, IPlayer byPlayer, ref bool __result)
        {
            var station = __instance.GetBehavior<BEBehaviorOwnedStation>();

            if (StationRules.AllowInteract(station, byPlayer, allowedWhenBroken: true))
                return true;

            __result = false;
            return false;
        }
    }

    // A broken furnace takes no fuel; each refuel wears it.
    [HarmonyPatch]
    public static class Fuel
    {
        static bool Prepare() => Furnace != null;

        static MethodBase TargetMethod()
        {
            return AccessTools.DeclaredMethod(Furnace, "Refuel");
        }

        static bool Prefix(BlockEntity __instance, ref bool __result)
        {
            // A null station, or one that is not broken, lets the refuel run; a broken station
            // refuses fuel.
            if (__instance.GetBehavior<BEBehaviorOwnedStation>()?.Broken != true) return true;

            __result = false;
            return false;
        }

        static void Postfix(BlockEntity __instance, bool __result)
        {
            if (!__result) return;

            var station = __instance.GetBehavior<BEBehaviorOwnedStation>();

            // Wear happens only after a successful refuel, and ownership comes from the last user
            // because no player is passed in.
            station?.Wear(automated: false, station.LastUserIsOwner);
        }
    }
}
