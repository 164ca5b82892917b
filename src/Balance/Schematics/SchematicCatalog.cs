/*
 * Maps item codes to schematic rules and certification needs from the mod config. Find and
 * NeedsCertification walk the config's wildcard patterns once per item code and remember the
 * answer, including negative answers, in two lock-guarded dictionaries. The Config setter drops
 * both caches, so a new config is never answered from old matches. IsCopy and IsUncertified read
 * flags stored in a stack's attributes, and IsUncertified asks the catalog only when the stamp
 * flag is absent.
 */
using System.Collections.Generic;
using IxdeTo.Balance.Stations;
using IxdeTo.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Util;

namespace IxdeTo.Balance.Schematics;

/// <summary>
/// База схематиков: правила конфига, разобранные по кодам предметов.
/// Коды сопоставляются с шаблонами конфига через WildcardUtil; ответ кешируется.
/// </summary>
public static class SchematicCatalog {
    public const string CopyAttr = "lhSchematicCopy";
    public const string CertifiedAttr = "lhbalancesync:certified";

    private static SchematicsConfig? _config;

    private static readonly Dictionary<AssetLocation, SchematicSettings?> Cache = new();
    private static readonly Dictionary<AssetLocation, bool> CertifyCache = new();

    public static SchematicsConfig Config {
        // The ??= keeps whatever is built first, so a read made before the API is set keeps a
        // default config until the setter replaces it.
        get => _config ??= IxdeToModSystem.Api == null
            ? new SchematicsConfig()
            : global::IxdeTo.Core.Config.Load(IxdeToModSystem.Api).Schematics;
        set {
            _config = value;
            // Both caches hold results of matching against the old rules, so they are cleared
            // together with the swap.
            lock (Cache) Cache.Clear();
            lock (CertifyCache) CertifyCache.Clear();
        }
    }

    /// <summary>Правило схематика для предмета по его коду; null — предмет не схематик.</summary>
    public static SchematicSettings? Find(CollectibleObject? collectible) {
        AssetLocation? code = collectible?.Code;
        if (code == null || !Config.Enabled) return null;
        lock (Cache) {
            if (Cache.TryGetValue(code, out SchematicSettings? cached)) return cached;
            SchematicSettings? found = null;
            // The first matching pattern wins, so when wildcards overlap, the iteration order of
            // Types decides which rule applies.
            foreach ((string pattern, SchematicSettings? settings) in Config.Types) {
                if (!WildcardUtil.Match(new AssetLocation(pattern), code)) continue;
                found = settings;
                break;
            }
            // A miss is stored as null too, so items that are not schematics skip the pattern scan
            // on later calls.
            Cache[code] = found;
            return found;
        }
    }

    public static SchematicTierSettings? Tier(SchematicSettings? settings) =>
        settings != null && Config.Tiers.TryGetValue(settings.Tier, out SchematicTierSettings? tier)
            ? tier : null;

    public static bool IsCopy(ItemStack? stack) => stack?.Attributes.GetBool(CopyAttr, false) ?? false;

    /// <summary>Секретный чертёж — правило с тиром «secret».</summary>
    public static bool IsSecret(SchematicSettings? settings) => settings?.Tier == "secret";

    /// <summary>
    /// Нужна ли предмету печать: базовый код предмета сверяется со списком
    /// certify из конфига. Ответ кешируется по коду предмета.
    /// </summary>
    public static bool NeedsCertification(CollectibleObject? collectible) {
        AssetLocation? code = collectible?.Code;
        // When the certify list is absent, the answer is false and nothing is cached.
        if (code == null || !Config.Enabled || Config.Certify == null) return false;
        lock (CertifyCache) {
            if (CertifyCache.TryGetValue(code, out bool cached)) return cached;
            // Matching uses the base code, but the cache key is the full code, so each variant is
            // cached separately.
            AssetLocation baseCode = DecoStations.BaseCode(code);
            bool found = false;
            foreach (string pattern in Config.Certify)
                if (WildcardUtil.Match(new AssetLocation(pattern), baseCode)) { found = true; break; }
            CertifyCache[code] = found;
            return found;
        }
    }

    public static bool IsUncertified(ItemStack? stack) =>
        stack != null && !stack.Attributes.GetBool(CertifiedAttr, false) && NeedsCertification(stack.Collectible);
}
