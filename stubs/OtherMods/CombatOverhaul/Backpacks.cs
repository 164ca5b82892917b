// Stand-in for the CombatOverhaul mod: its player backpack inventory and its patch on saving a slot into a bag.
using Vintagestory.API.Common;
using Vintagestory.Common;

namespace CombatOverhaul.Armor
{
    public class InventoryPlayerBackPacksCombatOverhaul : InventoryPlayerBackpacks
    {
        public InventoryPlayerBackPacksCombatOverhaul(string className, string playerUID, ICoreAPI api) : base(className, playerUID, api)
        {
        }
    }
}

namespace CombatOverhaul.Integration
{
    public static class HarmonyPatches
    {
        // Runs before BagInventory.SaveSlotIntoBag; true lets the game save the slot into its bag.
        public static bool BagInventory_SaveSlotIntoBag(ItemSlotBagContent slot) => true;
    }
}
