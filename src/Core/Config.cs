/*
 * Loads the mod's JSON settings with defaults. If the file is missing or reads as null, a new
 * default Config is used. The result is then written back, so the file exists and contains every
 * current field. A failure to write is logged as a warning and does not stop loading.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Vintagestory.API.Common;

namespace IxdeTo.Core;

public class Config
{
    private const string CfgFileName = "lhbalancesync.json";

    public bool DisableVanillaClasses = true;
    /// <summary>
    /// Default mapping from one trait code to another. The file's entries replace these defaults as
    /// a whole, so an entry removed from the file stays removed.
    /// </summary>
    [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
    public Dictionary<string, string> TraitRemap = new()
    {
        { "bowyer", "hunter" },
        { "resourceful", "hunter" },
        { "improviser", "survivalist" },
        { "pilferer", "survivalist" },
        { "merciless", "craftsman" },
        { "soldier", "craftsman" },
        { "hardy", "explorer" },
        { "chartwright", "scientist" }
    };
    public StationsConfig Stations = new();
    public SchematicsConfig Schematics = new();
    public MechPowerConfig Power = new();
    public BodySizeConfig BodySize = new();
    public FoodZonesConfig FoodZones = new();

    public static Config Load(ICoreAPI api)
    {
        Config cfg = api.LoadModConfig<Config>(CfgFileName) ?? new Config();
        TryStore(api, cfg);
        return cfg;
    }

    /// <summary>
    /// Writing is best effort: the settings already read are still returned if saving throws.
    /// </summary>
    private static void TryStore(ICoreAPI api, Config cfg)
    {
        try
        {
            api.StoreModConfig(cfg, CfgFileName);
        }
        catch (System.Exception ex)
        {
            api.Logger.Warning("[IxdeTo] Не удалось записать ModConfig/{0}: {1}. Настройки прочитаны, мод работает", CfgFileName, ex.Message);
        }
    }
}
