// Stand-in for the ImmersiveWoodworking mod: its mod system's swiftsaw factor, the share of the
// normal sawing time that the saw in the player's active hotbar slot needs ("swiftsawFactor").
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;

namespace ImmersiveWoodworking;

public class ImmersiveWoodworkingModSystem : ModSystem
{
    // True with the held saw's factor when it saws faster; false with 1 otherwise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryGetSwiftsawFactor(IPlayer player, out float speedFraction)
    {
        CollectibleObject held = player?.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible;
        speedFraction = held?.Tool == EnumTool.Saw ? held.Attributes?["swiftsawFactor"].AsFloat(1f) ?? 1f : 1f;
        return speedFraction < 1f;
    }
}
