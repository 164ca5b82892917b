/*
 * The mod's entry point. Start registers the block, entity, item and collectible classes under
 * string codes on both sides and applies the Harmony patches, before any OnLoaded runs.
 * StartClientSide and StartServerSide both call Register, which builds a Registry, loads the
 * config, hands both to Patcher and StationRules and registers the eight settler classes.
 * AssetsFinalize runs only on the server: it loads the config again, pushes each section into
 * static holders, then applies the station, schematic, wear, trait and hammer changes. Dispose
 * removes every patch made under the mod id.
 */
using HarmonyLib;
using IxdeTo.Balance;
using IxdeTo.Balance.Classes;
using IxdeTo.Balance.Classes.Integrations;
using IxdeTo.Balance.FoodZones;
using IxdeTo.Balance.Schematics;
using IxdeTo.Balance.Stations;
using IxdeTo.Core;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace IxdeTo;

public class IxdeToModSystem : ModSystem
{
    private Harmony? _harmony;
    private Registry? _registry;

    /// <summary>
    /// Every Start call overwrites this. When client and server share one process, it holds
    /// whichever side started last.
    /// </summary>
    public static ICoreAPI? Api { get; private set; }

    public override void Start(ICoreAPI api)
    {
        Api = api;
        api.RegisterBlockBehaviorClass("IxdeToOwnedStation", typeof(BlockBehaviorOwnedStation));
        api.RegisterBlockEntityBehaviorClass("IxdeToOwnedStation", typeof(BEBehaviorOwnedStation));
        api.RegisterBlockBehaviorClass("IxdeToFusedPart", typeof(BlockBehaviorFusedPart));
        api.RegisterItemClass("IxdeToRepairKit", typeof(ItemRepairKit));
        api.RegisterCollectibleBehaviorClass("IxdeToRepairHammer", typeof(CollectibleBehaviorRepairHammer));
        api.RegisterBlockClass("IxdeToDraftingTable", typeof(BlockDraftingTable));
        api.RegisterBlockEntityClass("IxdeToDraftingTable", typeof(BlockEntityDraftingTable));

        _harmony = new Harmony(Mod.Info.ModID);
        // Start can run twice in one process, once per side. The first call patches, and the
        // second sees patches under the same id and skips PatchAll, so nothing is patched twice.
        if (!Harmony.HasAnyPatches(Mod.Info.ModID))
        {
            _harmony.PatchAll();
        }
    }

    public override void AssetsFinalize(ICoreAPI api)
    {
        // On a client, all of the balance changes below are skipped.
        if (api.Side != EnumAppSide.Server)
        {
            return;
        }

        Config config = Config.Load(api);
        // Keep these assignments ahead of the Apply calls that follow, which run with whatever the
        // static properties hold at that point.
        StationRules.Config = config.Stations;
        StationRules.ApplyDurability(api);
        MechPower.Config = config.Power;
        BodySize.Config = config.BodySize;
        FoodZoneSystem.Config = config.FoodZones;
        SchematicCatalog.Config = config.Schematics;
        // The casts rely on the server-only check above.
        SettlementSchematics.Apply((ICoreServerAPI)api);
        SchematicWear.Apply((ICoreServerAPI)api);
        if (config.DisableVanillaClasses)
        {
            VanillaTraitRemap.Apply((ICoreServerAPI)api, config.TraitRemap);
        }

        IndustrialStoryPatch.ApplyHammerCrushSpeed(api);
    }

    private void Register(ICoreAPI api)
    {
        _registry = new Registry(api.DataBasePath, api);
        Config config = Config.Load(api);
        Patcher.Config = config;
        Patcher.Registry = _registry;
        StationRules.Config = config.Stations;

        // Every class is added to the same Registry built above, in the order listed.
        new CitizenClass().Registry(_registry);
        new RangerClass().Registry(_registry);
        new MinerClass().Registry(_registry);
        new MercenaryClass().Registry(_registry);
        new CraftsmanClass().Registry(_registry);
        new PeasantClass().Registry(_registry);
        new ForesterClass().Registry(_registry);
        new ExplorerClass().Registry(_registry);
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        Register(api);
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        Register(api);
    }

    public override void Dispose()
    {
        // Removes all patches owned by the mod id, including ones applied by the other side's
        // instance when the process is shared.
        _harmony?.UnpatchAll(Mod.Info.ModID);
    }
}
