/*
 * On the server, and only when Toolsmith is enabled, doubles the durability of one-piece sharp
 * tools whose item codes match Pattern and records their item ids. A prefix on DamageItem then
 * lowers any recorded stack whose stored durability exceeds the item's current maximum, before the
 * damage is applied.
 */
using System.Text.RegularExpressions;
using HarmonyLib;
using Vintagestory.API.Common;

namespace IxdeTo.Balance;

/// <summary>
/// Цельные острые инструменты при включённом Toolsmith: прочность вдвое выше.
/// </summary>
public class ToolsmithSimpleTools : ModSystem
{
    public const int DurabilityMult = 2;

    /// <summary>
    /// Matches just after the domain colon. For example, game:chisel-copper matches, while chisel-
    /// followed by finishing or wedge does not.
    /// </summary>
    public static readonly Regex Pattern = new(
        @":(chisel-(?!finishing|wedge)|wedge-|shears-|cangemchisel-|truechisel-|handplaner-|paintscraper-)",
        RegexOptions.Compiled);

    private static readonly HashSet<int> ItemIds = [];

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

    public override void AssetsFinalize(ICoreAPI api)
    {
        // The set is cleared first so that a repeated finalize never keeps stale ids.
        ItemIds.Clear();
        if (!api.ModLoader.IsModEnabled("toolsmith"))
        {
            return;
        }
        foreach (Item? item in api.World.Items)
        {
            if (item?.Code == null)
            {
                continue;
            }
            // Items with zero or negative durability are skipped, so nothing that takes no wear is
            // given any.
            if (item.Durability > 0 && Pattern.IsMatch(item.Code.ToString()))
            {
                item.Durability *= DurabilityMult;
                ItemIds.Add(item.Id);
            }
        }
        api.Logger.Notification($"[lhbalancesync] Toolsmith: {ItemIds.Count} острых цельных инструментов ванильные, прочность ×{DurabilityMult}");
    }

    public static bool IsSimpleTool(CollectibleObject? collectible) => collectible is Item && ItemIds.Contains(collectible.Id);

    /// <summary>
    /// Сбрасывает прочность стака до максимума предмета, если она его превышает.
    /// </summary>
    public static void ClampDurability(ItemStack? stack)
    {
        if (stack == null || !IsSimpleTool(stack.Collectible) || !stack.Attributes.HasAttribute("durability"))
        {
            return;
        }
        int max = stack.Collectible.GetMaxDurability(stack);
        // Only a stored value above the maximum is lowered. Stacks with no durability attribute
        // were already returned above.
        if (stack.Attributes.GetInt("durability") > max)
        {
            stack.Attributes.SetInt("durability", max);
        }
    }

    [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.DamageItem))]
    public static class DamageItemPatch
    {
        /// <remarks>Только на сервере.</remarks>
        private static void Prefix(IWorldAccessor world, ItemSlot itemSlot)
        {
            if (world?.Side == EnumAppSide.Server)
            {
                ClampDurability(itemSlot?.Itemstack);
            }
        }
    }
}
