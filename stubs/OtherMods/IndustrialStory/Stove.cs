// Stand-in for the IndustrialStory mod: the stove that hosts a reaction vessel, and its top part.
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory;

public class BlockEntityStove : BlockEntity
{
    public ApparatusReactionVesselEntity hostedVessel;
}

public class BlockStove : Block
{
    // A click puts one of the held items into the hosted vessel.
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        var stove = world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityStove;
        return stove?.hostedVessel?.TryPutFrom(byPlayer?.InventoryManager?.ActiveHotbarSlot) ?? false;
    }
}

public class BlockStoveTop : Block
{
    // The top is the stove's upper part: a click goes to the stove below.
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        BlockPos below = blockSel.Position.DownCopy();
        return world.BlockAccessor.GetBlock(below).OnBlockInteractStart(world, byPlayer, new BlockSelection { Position = below });
    }
}
