// Stand-in for the CanEvents mod: its backup of a player's inventory, which leaves bag contents to their bags.
using Vintagestory.API.Common;

namespace canevents.src.EventManagers;

public class PlayerInventoryBackup
{
    public static bool IsBagContent(ItemSlot slot) => slot is ItemSlotBagContent;
}
