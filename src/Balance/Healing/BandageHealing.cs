/*
 * Replaces the heal amount of listed healing items, matched by full collectible code, once their
 * behavior has loaded; items not listed keep the amount they loaded with.
 */
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Healing;

/// <summary>
/// После загрузки поведения лечащего предмета его лечение заменяется
/// значением из таблицы по коду предмета; прочие предметы не меняются.
/// </summary>
[HarmonyPatch(typeof(CollectibleBehaviorHealingItem), nameof(CollectibleBehaviorHealingItem.OnLoaded))]
public static class BandageHealing
{
    static readonly Dictionary<string, float> Health = new()
    {
        ["game:bandage-alcoholed"] = 25f,
        ["game:bandage-clean"] = 10f,
        ["game:poultice-linen-honey-sulfur"] = 16f,
        ["game:poultice-linen-horsetail"] = 12f,
        ["game:poultice-reed-honey-sulfur"] = 12f,
        ["game:poultice-reed-horsetail"] = 6f,
        ["game:poultice-bast-honey-sulfur"] = 12f,
        ["game:poultice-bast-horsetail"] = 6f,
        ["game:poultice-reed-bark-medicinal"] = 6f,
        ["game:poultice-bast-bark-medicinal"] = 9f,
        ["game:poultice-linen-bark-medicinal"] = 12f,
    };

    public static void Postfix(CollectibleBehaviorHealingItem __instance)
    {
        // Running after OnLoaded lets the table override the loaded value; for example
        // "game:bandage-clean" ends with Health 10. A missing code changes nothing.
        var code = __instance.collObj?.Code?.ToString();
        if (code != null && Health.TryGetValue(code, out var health))
            __instance.Health = health;
    }
}
