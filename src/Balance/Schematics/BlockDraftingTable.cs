/*
 * Block class for the drafting table. It hands selection boxes and interaction to its
 * BlockEntityDraftingTable and falls back to the base Block behavior when there is no such entity
 * or the entity declines.
 */
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IxdeTo.Balance.Schematics;

public class BlockDraftingTable : Block
{
    public const string ClassName = "IxdeToDraftingTable";

    /// <summary>
    /// Maps the side variant to a Y rotation in degrees; north and any unknown side give 0.
    /// </summary>
    public int RotateY => Variant["side"] switch
    {
        "east" => 270,
        "south" => 180,
        "west" => 90,
        _ => 0,
    };

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        return (blockAccessor.GetBlockEntity(pos) as BlockEntityDraftingTable)
            ?.GetSelectionBoxes() ?? base.GetSelectionBoxes(blockAccessor, pos);
    }

    public override bool OnBlockInteractStart(
        IWorldAccessor world,
        IPlayer byPlayer,
        BlockSelection blockSel)
    {
        // Only a true result from the entity ends the interaction here; false or a missing entity
        // passes it to the base block.
        if ((world.BlockAccessor.GetBlockEntity(blockSel.Position)
                as BlockEntityDraftingTable)
            ?.OnInteract(byPlayer, blockSel) == true)
        {
            return true;
        }

        return base.OnBlockInteractStart(world, byPlayer, blockSel);
    }
}
