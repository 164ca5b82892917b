// Stand-in for the WeaversCraft mod: the loom, which weaves one row per click from the held twine
// and, once the rows are done, hands the finished cloth to the player who clicks it.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace WeaversCraft;

public class WeaversCraftSystem : ModSystem
{
}

public class BlockEntityLoom : BlockEntity
{
    public const int RowsPerCloth = 2;
    public int Rows;

    public bool IsFinished => Rows >= RowsPerCloth;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(IPlayer byPlayer)
    {
        if (IsFinished)
        {
            byPlayer.InventoryManager.TryGiveItemstack(new ItemStack(Api.World.GetItem(new AssetLocation("game:linen"))));
            Rows = 0;
            return true;
        }
        ItemSlot slot = byPlayer.InventoryManager.ActiveHotbarSlot;
        if (slot.Itemstack?.Collectible.Code != new AssetLocation("game:flaxtwine")) return false;
        slot.TakeOut(1);
        Rows++;
        return true;
    }
}
