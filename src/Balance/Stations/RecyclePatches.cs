/*
 * Postfixes RecipeBase.GenerateOutputStack so that the output of recipes consuming an owned
 * station shrinks with the worst durability ratio among those inputs.
 */
using HarmonyLib;
using Vintagestory.API.Common;

namespace IxdeTo.Balance.Stations;

/// <summary>
/// Recycling a worn station yields less. A station in full condition gives the whole output;
/// a worn one keeps half of it plus the share of the other half its remaining durability covers.
/// </summary>
[HarmonyPatch]
public static class RecyclePatches
{
    /// <summary>
    /// Scales the output by the condition of the most worn owned station among the inputs.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(RecipeBase), nameof(RecipeBase.GenerateOutputStack))]
    public static void ScaleByDurability(ItemSlot[] inputSlots, ItemSlot outputSlot)
    {
        var output = outputSlot.Itemstack;
        // Outputs of one item or fewer are never reduced.
        if (!StationRules.Enabled || output is null || output.StackSize <= 1)
        {
            return;
        }

        // Crafting a station itself is left alone.
        if (output.Block?.GetBehavior<BlockBehaviorOwnedStation>() is not null)
        {
            return;
        }

        float condition = 1f;
        foreach (var input in inputSlots)
        {
            var stack = input?.Itemstack;
            // Only inputs whose block carries the owned-station behaviour count toward the
            // condition.
            if (stack?.Block?.GetBehavior<BlockBehaviorOwnedStation>() is null)
            {
                continue;
            }

            int max = stack.Collectible.GetMaxDurability(stack);
            // Stations with no maximum durability cannot be rated and are ignored.
            if (max > 0)
            {
                condition = System.Math.Min(condition, (float)stack.Collectible.GetRemainingDurability(stack) / max);
            }
        }

        if (condition >= 1f)
        {
            return;
        }

        float half = output.StackSize / 2f;
        // Output 10 at condition 0.3 gives floor(5 + 1.5) = 6; at condition 0 it gives 5; output 3
        // at condition 0 gives floor(1.5) = 1.
        output.StackSize = (int)System.Math.Floor(half + half * condition);
    }
}
