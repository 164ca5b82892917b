using HarmonyLib;
using IxdeTo.Balance.Schematics;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace IxdeTo.Balance.Stations;

/// <summary>
/// Each chiselable station stands in for a vanilla one, so its recipes and wear are the vanilla ones.
/// </summary>
[HarmonyPatch]
public static class DecoStations
{
    public const string Domain = "chiseltools";
    private const string DurabilityAttr = "durability";
    public const string TrackedAttr = "lhbalancesync:wearTracked";

    public static bool IsDeco(CollectibleObject? collectible)
    {
        return collectible?.Code?.Domain == Domain
               && (collectible as Block)?.GetBehavior<BlockBehaviorOwnedStation>() != null;
    }

    /// <summary>
    /// The vanilla block a stand-in is made for, so vanilla handling can reach it by code.
    /// </summary>
    public static AssetLocation? BaseCode(AssetLocation? code)
    {
        if (code?.Domain != Domain)
        {
            return code;
        }
        if (code.Path.StartsWith("chiseledanvil-"))
        {
            // Path[14..] skips "chiseledanvil-", so "chiseledanvil-iron" becomes
            // "game:anvil-iron".
            return new AssetLocation("game", "anvil-" + code.Path[14..]);
        }
        return code.Path == "chiseledbarrel" ? new AssetLocation("game", "barrel") : code;
    }

    /// <summary>
    /// A stand-in stack that carries neither wear nor the mark that its wear is tracked.
    /// </summary>
    public static bool IsUntracked(ItemStack? stack)
    {
        return stack != null
               && IsDeco(stack.Collectible)
               && !stack.Attributes.HasAttribute(DurabilityAttr)
               && !stack.Attributes.HasAttribute(TrackedAttr);
    }

    /// <summary>
    /// A recipe that makes a stand-in from a station carries that station's wear over.
    /// </summary>
    [HarmonyPostfix]
    [HarmonyPatch(typeof(RecipeBase), nameof(RecipeBase.GenerateOutputStack))]
    public static void CarryWear(ItemSlot[] inputSlots, ItemSlot outputSlot)
    {
        var output = outputSlot.Itemstack;
        if (output == null || !IsDeco(output.Collectible))
        {
            return;
        }
        foreach (var slot in inputSlots)
        {
            var input = slot?.Itemstack;
            // Only station blocks among the inputs count, and the first one found decides.
            if (input?.Block?.GetBehavior<BlockBehaviorOwnedStation>() == null)
            {
                continue;
            }
            if (input.Attributes.HasAttribute(DurabilityAttr))
            {
                // Cloned, so the output does not share the attribute object with the input.
                output.Attributes[DurabilityAttr] = input.Attributes[DurabilityAttr].Clone();
            }
            // The certified flag passes on only when the input has it set.
            if (!input.Attributes.GetBool(SchematicCatalog.CertifiedAttr))
            {
                break;
            }
            output.Attributes.SetBool(SchematicCatalog.CertifiedAttr, true);
            break;
        }
        // Set even when no station input was found, so IsUntracked no longer matches this output.
        output.Attributes.SetBool(TrackedAttr, true);
    }
}
