// Stand-in for the Dead mod: its settings, and a dying player's belongings captured for the corpse.
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace Dead;

public class DeadConfig
{
    public float BodyExpireDays { get; set; } = 3;
}

public class DeadModSystem : ModSystem
{
    public DeadConfig Config { get; set; } = new DeadConfig();

    // Takes the hotbar and the worn bags (their contents travel inside them) into the corpse's loose
    // inventory, returned under "deadlooseInv".
    public TreeAttribute CaptureContents(IServerPlayer player)
    {
        var loose = new InventoryGeneric(16, "deadcapture-loose", player.Entity.Api);
        int next = 0;
        foreach (string name in new[] { "hotbar", "backpack" })
        {
            foreach (ItemSlot slot in player.InventoryManager.GetOwnInventory(name)?.ToList() ?? [])
            {
                if (slot == null || slot.Empty || slot is ItemSlotBagContent) continue;
                if (next == loose.Count) loose.AddSlots(8);
                loose[next++].Itemstack = slot.TakeOutWhole();
                slot.MarkDirty();
            }
        }
        var looseTree = new TreeAttribute();
        loose.ToTreeAttributes(looseTree);
        var contents = new TreeAttribute();
        contents["deadlooseInv"] = looseTree;
        return contents;
    }
}
