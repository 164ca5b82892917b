/*
 * Optional Harmony patches for the ImmersiveWoodworking sawmill and chopper, found by type and
 * method name, so any missing type or method is simply left out. Interaction follows the station
 * rules, and a broken machine reports zero saw or chop speed. A pass that uses up the input wears
 * the station, with the prefix and postfix paired through __state.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Stations;

public static class WoodworkingPatches
{
	// ImmersiveWoodworking is optional.
	static readonly string[] Machines =
		{ "ImmersiveWoodworking.BlockEntitySawmill",
		  "ImmersiveWoodworking.BlockEntityChopper" };

	static IEnumerable<MethodBase> MachineMethods(string name) => Machines
		.Select(AccessTools.TypeByName)
		.Where(type => type != null)
		.Select(type => AccessTools.Method(type, name))
		.Where(method => method != null);

	[HarmonyPatch]
	public static class Interact
	{
		/// <summary>
		/// Prepare skips the patch when no target method exists.
		/// </summary>
		public static bool Prepare() => MachineMethods("OnInteract").Any();

		public static IEnumerable<MethodBase> TargetMethods() => MachineMethods("OnInteract");

		public static bool Prefix(
			BlockEntity __instance,
			IPlayer byPlayer,
			ref bool __result
		)
		{
			var station = __instance.GetBehavior<BEBehaviorOwnedStation>();

			if (StationRules.AllowInteract(station, byPlayer, allowedWhenBroken: true))
				return true;

			__result = false;
			return false;
		}
	}

	// A broken machine stops working.
	[HarmonyPatch]
	public static class Work
	{
		public static bool Prepare() => TargetMethods().Any();

		// The sawing and chopping speeds.
		public static IEnumerable<MethodBase> TargetMethods() =>
			MachineMethods("EffectiveSawSpeed").Concat(MachineMethods("EffectiveChopSpeed"));

		public static void Postfix(BlockEntity __instance, ref float __result)
		{
			// Zero or negative speeds are left as they are.
			if (__result <= 0) return;

			var station = __instance.GetBehavior<BEBehaviorOwnedStation>();

			if (station != null && station.Broken)
				__result = 0;
		}
	}

	// A pass is one cut of the timber or one swing of the axe.
	[HarmonyPatch]
	public static class Pass
	{
		public static bool Prepare() => MachineMethods("CompletePass").Any();

		public static IEnumerable<MethodBase> TargetMethods() =>
			MachineMethods("CompletePass");

		public static void Prefix(BlockEntity __instance, out bool __state)
		{
			// Records whether the input slot held a stack before the pass.
			__state = HasInput(__instance);
		}

		public static void Postfix(BlockEntity __instance, bool __state)
		{
			// Wears the machine once the input is used up.
			if (!__state || HasInput(__instance)) return;

			var station = __instance.GetBehavior<BEBehaviorOwnedStation>();

			// Always counted as automated, with ownership decided by OwnerNearby.
			station?.Wear(automated: true, station.OwnerNearby);
		}

		/// <summary>
		/// The input slot is read by property name, and a missing slot counts as no input.
		/// </summary>
		static bool HasInput(BlockEntity machine) =>
			Traverse.Create(machine).Property("InputSlot").GetValue<ItemSlot>()?.Itemstack != null;
	}
}
