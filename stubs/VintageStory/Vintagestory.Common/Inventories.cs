// Stand-in for the game's Vintagestory.Common types: the player's backpack inventory (bag slots followed by the bags' contents).
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace Vintagestory.Common;

public class InventoryPlayerBackpacks : InventoryBasePlayer
{
    public ItemSlot[] bagSlots;
    public BagInventory bagInv;

    public InventoryPlayerBackpacks(string className, string playerUID, ICoreAPI api) : base(className, playerUID, api)
    {
        bagSlots = new ItemSlot[4];
        for (int i = 0; i < bagSlots.Length; i++) bagSlots[i] = new ItemSlot(this);
        bagInv = new BagInventory(api, bagSlots);
    }

    public override int Count => bagSlots.Length + bagInv.Count;

    public override ItemSlot this[int slotId]
    {
        get => slotId < bagSlots.Length ? (slotId >= 0 ? bagSlots[slotId] : null) : bagInv[slotId - bagSlots.Length];
        set
        {
            if (slotId < bagSlots.Length) bagSlots[slotId] = value;
            else bagInv[slotId - bagSlots.Length] = value;
        }
    }

    // A changed bag slot rebuilds the bags' contents; a changed content slot is saved into its bag.
    public override void OnItemSlotModified(ItemSlot slot)
    {
        if (Array.IndexOf(bagSlots, slot) >= 0) bagInv.ReloadBagInventory(this, bagSlots);
        else if (slot is ItemSlotBagContent content) bagInv.SaveSlotIntoBag(content);
    }

    // Drops every worn bag (its contents travel inside it) at pos and empties its slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropAll(Vec3d pos, int maxStackSize = 0)
    {
        foreach (ItemSlot slot in bagSlots)
        {
            if (slot == null || slot.Empty) continue;
            ItemStack stack = slot.TakeOutWhole();
            Api?.World.SpawnItemEntity(stack, pos);
            slot.MarkDirty();
        }
    }
}
