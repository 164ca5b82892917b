// Stand-in for the StoneBakeOven mod: the oven's controller block, a firepit whose click lights
// its fire.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace StoneBakeOven;

public class StoneBakeOvenSystem : ModSystem
{
}

public class BlockEntityOvenController : BlockEntityFirepit
{
}

public class BlockOvenController : Block
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityOvenController oven || oven.IsBurning) return false;
        oven.igniteFuel();
        return true;
    }
}
