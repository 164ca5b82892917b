// Stand-in for the IndustrialStory mod: the stack kiln, fired with fuel once it holds 4 daub.
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;

namespace IndustrialStory;

public class BlockEntityStackKiln : BlockEntity
{
    private int catalystCount;
    public int FuelCount;

    public int CatalystCount => catalystCount;

    // One item from the slot: daub (up to 4) or anything that burns.
    public bool TryAddFuelOrCatalyst(ItemSlot slot)
    {
        CollectibleObject held = slot?.Itemstack?.Collectible;
        if (held == null) return false;
        if (held.Code.Path.StartsWith("daub"))
        {
            if (CatalystCount >= 4) return false;
            catalystCount++;
        }
        else if (held.CombustibleProps != null) FuelCount++;
        else return false;
        slot.TakeOut(1);
        slot.MarkDirty();
        return true;
    }

    public bool CanIgnite() => FuelCount > 0 && CatalystCount >= 4;

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        dsc.AppendLine(Lang.Get("Daub: {0}/{1}", CatalystCount, 4));
        if (CatalystCount < 4) dsc.AppendLine(Lang.Get("industrialstory:stackkiln-needs"));
    }
}

public class BlockStackKiln : Block
{
    // Using the kiln adds the held daub or fuel, daub only while the kiln wants more.
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityStackKiln kiln) return false;
        ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
        if (slot.Itemstack?.Collectible.Code.Path.StartsWith("daub") == true && !Interaction.WantsDaub(kiln)) return false;
        return kiln.TryAddFuelOrCatalyst(slot);
    }

    public static class Interaction
    {
        public static bool WantsDaub(BlockEntityStackKiln kiln) => kiln.CatalystCount < 4;
    }
}
