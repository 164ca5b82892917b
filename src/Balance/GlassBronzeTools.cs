/*
 * Lowers the minimum tier of every glassblowing tool action above 3 down to 3, so bronze tools can
 * perform them. Apply finds the tool-use behaviour type by name and walks all loaded items. On
 * each matching collectible behaviour it sets MinTier through the reflected getter and setter,
 * then logs how many actions it lowered.
 */
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;

namespace IxdeTo.Balance;

/// <summary>Минимальный тир стеклодувных действий снижен до бронзы.</summary>
public class GlassBronzeTools : ModSystem
{
    public const int BronzeTier = 3;

    public override double ExecuteOrder() => 0.25;

    public override void AssetsLoaded(ICoreAPI api)
    {
        // The server applies this when assets load, and both sides apply it again at finalize. A
        // second pass finds nothing above 3, so it changes nothing.
        if (api.Side == EnumAppSide.Server) Apply(api);
    }

    public override void AssetsFinalize(ICoreAPI api) => Apply(api);

    /// <summary>Находится по имени класса.</summary>
    private static void Apply(ICoreAPI api)
    {
        Type? toolUseType = AccessTools.TypeByName("GlassMaking.GlassblowingTools.ToolUse");
        if (toolUseType == null || api.World?.Items == null) return;
        MethodInfo? getMinTier = AccessTools.PropertyGetter(toolUseType, "MinTier");
        MethodInfo? setMinTier = AccessTools.PropertySetter(toolUseType, "MinTier");
        int lowered = 0;
        foreach (Item item in api.World.Items)
        {
            if (item?.CollectibleBehaviors == null) continue;
            foreach (CollectibleBehavior behavior in item.CollectibleBehaviors)
            {
                // Actions already at tier 3 or below are skipped, so a lower tier is never raised.
                if (!toolUseType.IsInstanceOfType(behavior) || (int)getMinTier!.Invoke(behavior, null)! <= BronzeTier) continue;
                setMinTier!.Invoke(behavior, [BronzeTier]);
                lowered++;
            }
        }
        if (lowered > 0)
        {
            api.Logger.Notification($"[lhbalancesync] Стеклодувные инструменты: тир снижен до {BronzeTier} у {lowered} действий");
        }
    }
}
