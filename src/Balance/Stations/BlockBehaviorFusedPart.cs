/*
 * Adds station rules to a block that fits onto a station as a part. Placement is refused while the
 * held stack is worn. Breaking the part while it is installed in the station directly below breaks
 * that station instead. The part always drops as one north-facing block. Each hook does nothing
 * while the station rules are off.
 */
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IxdeTo.Balance.Stations;

// A block installed as a part of the station below it: breaking it breaks the
// station, worn parts can't be placed, and it drops as its north-facing variant.
public class BlockBehaviorFusedPart : BlockBehavior
{
    public const string Code = "IxdeToFusedPart";

    public BlockBehaviorFusedPart(Block block) : base(block)
    {
    }

    // True for a fused part stack that has lost durability.
    public static bool IsWorn(ItemStack stack)
    {
        if (stack?.Block?.GetBehavior<BlockBehaviorFusedPart>() == null) return false;
        var max = stack.Collectible.GetMaxDurability(stack);
        // Stacks without tracked durability, with a maximum of 1 or less, never count as worn.
        return max > 1 && stack.Collectible.GetRemainingDurability(stack) < max;
    }

    public override bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer,
        BlockSelection blockSel, ref EnumHandling handling, ref string failureCode)
    {
        // Only the held hotbar stack is checked, and placement with no player is allowed.
        if (!StationRules.Enabled
            || !IsWorn(byPlayer?.InventoryManager.ActiveHotbarSlot.Itemstack))
            return true;

        handling = EnumHandling.PreventDefault;
        failureCode = "lhbalancesync-fusedpart-worn";
        return false;
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer,
        float dropQuantityMultiplier, ref EnumHandling handling)
    {
        // Only a part installed in the station below breaks that station.
        if (world.Side != EnumAppSide.Server || !StationRules.Enabled) return;
        var pedestal = pos.DownCopy(1);
        var station = StationRules.Get(world, pedestal);
        // A one-item stack of this block is what the station's installed parts are matched
        // against.
        var self = new ItemStack(block, 1);
        if (station == null
            || !station.InstalledParts.Any(part => part.Matches(self))) return;

        // The fused part breaks along with the station; stopping here also keeps
        // its own breaking (and drops) from applying on top.
        handling = EnumHandling.PreventDefault;
        // Breaking the station position runs the station's own break handling for this player.
        world.BlockAccessor.BreakBlock(pedestal, byPlayer, 1);
    }

    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer,
        ref float dropChanceMultiplier, ref EnumHandling handling)
    {
        if (!StationRules.Enabled) return null;
        handling = EnumHandling.PreventDefault;
        // Falls back to the block itself when no north variant exists; otherwise every rotation
        // drops the same north-facing block.
        var dropBlock = world.GetBlock(block.CodeWithVariant("side", "north")) ?? block;
        return new[] { new ItemStack(dropBlock, 1) };
    }
}
