// Stand-in for the IndustrialStory mod: ground processing, where an item placed in a container is
// worked with a tool and turns into its output after processTime seconds.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace IndustrialStory;

public class BehaviorAdvancedGroundProcessable : CollectibleBehavior
{
    public float processTime = 4f;
    public JsonItemStack output;

    public BehaviorAdvancedGroundProcessable(CollectibleObject collObj) : base(collObj) { }

    public EnumTool ProcessingTool { get; set; } = EnumTool.Hammer;

    // True while the player works the item with the processing tool; once secondsUsed reaches
    // processTime the slot holds the output instead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnContainedInteractStep(ItemSlot slot, IPlayer byPlayer, float secondsUsed)
    {
        if (slot?.Itemstack?.Collectible != collObj) return false;
        if (byPlayer?.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible?.Tool != ProcessingTool) return false;
        if (secondsUsed < processTime) return true;
        slot.Itemstack = output?.ResolvedItemstack?.Clone();
        slot.MarkDirty();
        return false;
    }
}
