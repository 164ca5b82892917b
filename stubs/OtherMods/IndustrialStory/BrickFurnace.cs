// Stand-in for the IndustrialStory mod: the brick furnace, which burns the fuel it is given, and
// the smelters; a chimney held on any of them is placed on top.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace IndustrialStory;

// A block that takes a chimney on top: a click with a chimney in hand places it above.
public abstract class BlockChimneyBase : Block
{
    public abstract bool TryPlaceAbove(IWorldAccessor world, BlockPos pos, ItemStack heldStack);

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
        if (slot.Itemstack?.Block?.Code.Path.StartsWith("brickfurnacechimney") != true) return false;
        if (!TryPlaceAbove(world, blockSel.Position, slot.Itemstack)) return false;
        slot.TakeOut(1);
        return true;
    }

    // The chimney is set above when that spot is free.
    protected static bool PlaceChimney(IWorldAccessor world, BlockPos pos, ItemStack heldStack)
    {
        BlockPos above = pos.UpCopy();
        if (world.BlockAccessor.GetBlock(above).Id != 0) return false;
        world.BlockAccessor.SetBlock(heldStack.Block.Id, above);
        return true;
    }
}

public class BlockBrickFurnace : BlockChimneyBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryPlaceAbove(IWorldAccessor world, BlockPos pos, ItemStack heldStack) => PlaceChimney(world, pos, heldStack);

    // Without a chimney in hand the click goes to the furnace.
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        return base.OnBlockInteractStart(world, byPlayer, blockSel)
            || (world.BlockAccessor.GetBlockEntity(blockSel.Position) as BlockEntityBrickFurnace)?.OnPlayerRightClick(byPlayer) == true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }
}

public class BlockSmallSmelter : BlockChimneyBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryPlaceAbove(IWorldAccessor world, BlockPos pos, ItemStack heldStack) => PlaceChimney(world, pos, heldStack);
}

public class BlockDistillationSmelter : BlockChimneyBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryPlaceAbove(IWorldAccessor world, BlockPos pos, ItemStack heldStack) => PlaceChimney(world, pos, heldStack);
}

public class BlockRetortSmelter : BlockChimneyBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryPlaceAbove(IWorldAccessor world, BlockPos pos, ItemStack heldStack) => PlaceChimney(world, pos, heldStack);
}

public class BlockEntityBrickFurnace : BlockEntity
{
    public int FuelCount;

    // A click with fuel in hand puts one piece in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnPlayerRightClick(IPlayer byPlayer)
    {
        return Refuel(byPlayer.InventoryManager.ActiveHotbarSlot);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Refuel(ItemSlot fuelSlot)
    {
        if (fuelSlot.Itemstack?.Collectible.CombustibleProps == null) return false;
        fuelSlot.TakeOut(1);
        FuelCount++;
        return true;
    }
}
