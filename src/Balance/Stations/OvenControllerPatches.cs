/*
 * Optional patches for the StoneBakeOven controller, enabled only when its block type can be found
 * by name. Interacting with the controller follows the owned-station rules and is refused on a
 * broken station. Firepit ignition is refused on a broken station, and each lighting wears it.
 */
using System;
using System.Reflection;
using HarmonyLib;
using IxdeTo.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Stations;

public static class OvenControllerPatches
{
    static Type ControllerBlock => AccessTools.TypeByName(
        "StoneBakeOven.BlockOvenController");

    // Using the oven controller follows the station rules.
    [HarmonyPatch]
    public static class Interact
    {
        static bool Prepare() => ControllerBlock != null;

        static MethodBase TargetMethod()
        {
            return AccessTools.DeclaredMethod(ControllerBlock, "OnBlockInteractStart");
        }

        static bool Prefix(
            IWorldAccessor world,
            IPlayer byPlayer,
            BlockSelection blockSel,
            ref bool __result
        )
        {
            var station = StationRules.Get(world, blockSel.Position);

            if (StationRules.AllowInteract(station, byPlayer, allowedWhenBroken: false))
                return true;

            __result = false;
            return false;
        }
    }

    // A broken station does not light its fuel; each lighting wears it.
    [HarmonyPatch(typeof(BlockEntityFirepit), "igniteFuel")]
    public static class Fuel
    {
        /// <summary>
        /// Whether this patch applies depends on the oven mod being present, yet it acts on every
        /// firepit entity that carries the station behavior.
        /// </summary>
        static bool Prepare() => ControllerBlock != null;

        static bool Prefix(BlockEntityFirepit __instance)
        {
            var station = __instance.GetBehavior<BEBehaviorOwnedStation>();

            // Returning false skips igniteFuel, while firepits without the behavior light as
            // normal.
            return station == null || !station.Broken;
        }

        static void Postfix(BlockEntityFirepit __instance)
        {
            var station = __instance.GetBehavior<BEBehaviorOwnedStation>();

            // Ownership comes from the last user, because no player is passed in.
            station?.Wear(automated: false, station.LastUserIsOwner);
        }
    }
}
