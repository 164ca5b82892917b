/*
 * Static entry point for the station system. It holds the shared StationsConfig, finds the
 * owned-station behavior for a block position, and decides whether a player may use a station. It
 * also writes the configured maximum durability onto station blocks and machine-part items. The
 * patches for each station call Get and AllowInteract, and ApplyDurability reads Config.Types as
 * it stands when it runs.
 */
using System.Linq;
using IxdeTo.Core;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent.Mechanics;

namespace IxdeTo.Balance.Stations;

// The handle on the way to a station behavior: the block entity itself, or the
// multiblock controller it is part of.
public static class StationRules
{
	public static bool Enabled => Config.Enabled;

	public static bool LockUse => Config.LockUse;

	/// <summary>
	/// Can be replaced at runtime; Enabled, LockUse and Settings all read the current value.
	/// </summary>
	public static StationsConfig Config { get; set; } = new();

	// Null for any block that is not a station.
	public static StationSettings Settings(string stationType) =>
		stationType != null && Config.Types.TryGetValue(stationType, out var settings)
			? settings : null;

	public static BEBehaviorOwnedStation Get(IWorldAccessor world, BlockPos pos)
	{
		var blockEntity = world.BlockAccessor.GetBlockEntity(pos);

		var behavior = blockEntity?.GetBehavior<BEBehaviorOwnedStation>();

		if (behavior != null) return behavior;

		// A multiblock piece without a behavior of its own is followed to its controller, through
		// IMultiblockOffset or a mechanical-power multiblock's Principal.
		var control = blockEntity is IMultiblockOffset offset
			? offset.GetControlBlockPos(pos)
			: (blockEntity as BEMPMultiblock)?.Principal;

		// A controller at the same position would be the entity already checked, so the lookup
		// gives null.
		if (control == null || control.Equals(pos)) return null;

		return world.BlockAccessor.GetBlockEntity(control)?.GetBehavior<BEBehaviorOwnedStation>();
	}

	/// <summary>Whether the player may use the station; a broken one only where allowed.</summary>
	public static bool AllowInteract(
		BEBehaviorOwnedStation station,
		IPlayer player,
		bool allowedWhenBroken
	)
	{
		// A position with no station imposes no rule.
		if (station == null) return true;

		// Holding a repair kit or intending a hammer repair blocks use of the station, so those
		// actions are handled instead of the station's own.
		if (ItemRepairKit.IsHeldBy(player)) return false;

		if (CollectibleBehaviorRepairHammer.WantsToRepair(player, station)) return false;

		if (!station.TryUse(player)) return false;

		// The broken check comes last, only after TryUse has allowed the use.
		return allowedWhenBroken || !station.DenyIfBroken(player);
	}

	/// <summary>Sets the durability of station blocks and machine parts from the config.</summary>
	public static void ApplyDurability(ICoreAPI api)
	{
		if (!Enabled) return;

		foreach (var block in api.World.Blocks)
		{
			if (block?.Code == null) continue;

			var settings = Settings(
				block.GetBehavior<BlockBehaviorOwnedStation>()?.StationType);

			if (settings != null) block.Durability = settings.MaxDurability;
		}

		var parts = MachineParts.All().ToList();

		foreach (var item in api.World.Collectibles)
		{
			if (item?.Code == null) continue;

			// The first part whose code pattern matches decides; a match with no configured
			// settings also stops the search.
			foreach (var (stationType, part) in parts)
			{
				if (!WildcardUtil.Match(part.ItemCode, item.Code)) continue;

				var settings = Settings(stationType);
				if (settings == null) break;

				item.Durability = settings.MaxDurability;
				break;
			}
		}
	}
}
