/*
 * Guards barrels that carry an owned-station behaviour. Only players that StationRules lets
 * interact may open or use them. A broken station stops recipes, sealing and liquid filling, and
 * sets the perish rate of its contents. Each successful barrel recipe wears the station once. A
 * prefix that returns false skips the original and returns the value placed in __result. StationOf
 * links recipe slots or an inventory back to a station by checking that the block entity at the
 * inventory's position holds that very inventory.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Stations;

/// <summary>
/// Проверки бочек.
/// </summary>
[HarmonyPatch]
public static class BarrelPatches
{
    /// <returns>true — продолжать штатную проверку.</returns>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlockBarrel), "OnBlockInteractStart")]
    public static bool OnInteract(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref bool __result)
    {
        // Without a selection there is no position to look up, so the barrel's own logic decides.
        if (blockSel == null)
        {
            return true;
        }
        BEBehaviorOwnedStation? station = StationRules.Get(world, blockSel.Position);
        if (StationRules.AllowInteract(station, byPlayer, true))
        {
            return true;
        }
        // A refused interaction is reported as not handled.
        __result = false;
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlockEntityBarrel), "OnReceivedClientPacket")]
    public static bool OnClientPacket(BlockEntityBarrel __instance, IPlayer player, int packetid, byte[] data)
    {
        if (packetid == 1001) // закрытие: не доступ и не попытка открыть инвентарь
        {
            return true;
        }
        // Allowed players, and all packets from players when the barrel has no station, pass
        // through to the barrel's own handling.
        if (StationRules.AllowInteract(__instance.GetBehavior<BEBehaviorOwnedStation>(), player, true))
        {
            return true;
        }
        if (packetid < 1000) // инвентарь: клиент уже унёс вещь на локальном предсказании, вернуть
        {
            if (player is IServerPlayer serverPlayer)
            {
                __instance.Inventory.InvNetworkUtil.SendInventoryRollback(serverPlayer, packetid, data);
            }
        }
        // Every other refused packet, inventory or not, is dropped.
        return false;
    }

    /// <returns>false — рецепт не идёт: бочка сломана.</returns>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BarrelRecipe), nameof(BarrelRecipe.TryCraftNow))]
    public static bool BeforeCraft(ICoreAPI api, ItemSlot[] inputSlots, ref bool __result)
    {
        // Recipes run normally when there is no station, or when the station is not broken.
        if (StationOf(api, inputSlots)?.Broken != true)
        {
            return true;
        }
        __result = false;
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BarrelRecipe), nameof(BarrelRecipe.TryCraftNow))]
    public static void AfterCraft(ICoreAPI api, ItemSlot[] inputSlots, bool __result)
    {
        // Wear is added only after a recipe has actually crafted, once per successful call.
        if (!__result)
        {
            return;
        }
        var station = StationOf(api, inputSlots);
        station?.Wear(false, station.LastUserIsOwner, 1f);
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlockEntityBarrel), "GetCanSeal")]
    public static bool CanSeal(BlockEntityBarrel __instance, ref bool __result)
    {
        if (__instance.GetBehavior<BEBehaviorOwnedStation>()?.Broken != true)
        {
            return true;
        }
        __result = false;
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlockEntityBarrel), "SealBarrel")]
    public static bool Seal(BlockEntityBarrel __instance)
    {
        // Returning false skips sealing entirely while the station is broken.
        return __instance.GetBehavior<BEBehaviorOwnedStation>()?.Broken != true;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlockLiquidContainerBase), nameof(BlockLiquidContainerBase.TryPutLiquid), typeof(BlockPos), typeof(ItemStack), typeof(float))]
    public static bool PutLiquid(ICoreAPI ___api, BlockPos pos, ref int __result)
    {
        IWorldAccessor? world = ___api?.World;
        // This overload takes a position, a stack and an amount. A broken station at that position
        // reports zero liquid moved.
        if (pos == null || world == null || StationRules.Get(world, pos)?.Broken != true)
        {
            return true;
        }
        __result = 0;
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(InventoryGeneric), nameof(InventoryGeneric.GetTransitionSpeedMul))]
    public static void PerishRate(InventoryGeneric __instance, EnumTransitionType transType, ref float __result)
    {
        // Only perish transitions of inventories with class name barrel and a known position are
        // affected.
        if (transType != EnumTransitionType.Perish || __instance.Pos == null || __instance.ClassName != "barrel")
        {
            return;
        }
        var station = StationOf(__instance.Api, __instance);
        if (station?.Broken == true)
        {
            // The configured rate replaces vanilla's multiplier rather than scaling it.
            __result = station.BrokenPerishRate;
        }
    }

    private static BEBehaviorOwnedStation? StationOf(ICoreAPI api, ItemSlot[] slots)
        => slots is { Length: > 0 } ? StationOf(api, slots[0]?.Inventory) : null;

    private static BEBehaviorOwnedStation? StationOf(ICoreAPI api, InventoryBase? inventory)
    {
        if (inventory?.Pos == null || api?.World == null)
        {
            return null;
        }
        // The identity check keeps a container at that position that holds a different inventory
        // from being taken as this inventory's station.
        return api.World.BlockAccessor.GetBlockEntity(inventory.Pos) is BlockEntityContainer container && container.Inventory == inventory
            ? container.GetBehavior<BEBehaviorOwnedStation>()
            : null;
    }
}
