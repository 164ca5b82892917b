/*
 * Holds default wear and repair settings for crafting stations as plain public fields, plus a
 * dictionary of per-station durability, wear and broken-drop values keyed by a short station name.
 * It has no methods, and every value is a default set by a field initializer.
 */
using System.Collections.Generic;

namespace IxdeTo.Core;

// Durability settings for the crafting stations.
public class StationsConfig
{
    public bool Enabled = true;
    public bool LockUse;
    public float CaptureDamage = 0.05f;
    public float NonOwnerWear = 1f;
    public float AutomationWear = 1f;
    public float OwnerRadius = 48f;
    public float BrokenPerishRate = 1f;
    public float KitRepairPoints = 1024f;
    public int HammerRepairDamage = 50;
    public float HelveTierWear = 1f;

    /// <summary>
    /// Keyed by station name, and each entry sets all four StationSettings fields. Two BrokenDrop
    /// values carry brace placeholders, {rock} and {metal}, so as written they are templates rather
    /// than complete item codes. WearPerUse runs from 0.045 for the helvehammer to 16 for the loom
    /// and fruitpress. MaxDurability runs from 64 for the barrel to 2048 for the chopper,
    /// brickfurnace and pulverizer.
    /// </summary>
    public Dictionary<string, StationSettings> Types = new()
    {
        ["quern"] = new StationSettings { MaxDurability = 1024, WearPerUse = 0.25f, BrokenDrop = "game:stone-{rock}", BrokenDropQuantity = 3 },
        ["anvil"] = new StationSettings { MaxDurability = 512, WearPerUse = 1f, BrokenDrop = "game:metalbit-{metal}", BrokenDropQuantity = 90 },
        ["barrel"] = new StationSettings { MaxDurability = 64, WearPerUse = 1f, BrokenDrop = "game:firewood", BrokenDropQuantity = 2 },
        ["loom"] = new StationSettings { MaxDurability = 1024, WearPerUse = 16f, BrokenDrop = "game:firewood", BrokenDropQuantity = 1 },
        ["sawmill"] = new StationSettings { MaxDurability = 1536, WearPerUse = 4f, BrokenDrop = "game:firewood", BrokenDropQuantity = 4 },
        ["chopper"] = new StationSettings { MaxDurability = 2048, WearPerUse = 4f, BrokenDrop = "game:firewood", BrokenDropQuantity = 4 },
        ["fruitpress"] = new StationSettings { MaxDurability = 1024, WearPerUse = 16f, BrokenDrop = "game:firewood", BrokenDropQuantity = 3 },
        ["bellows"] = new StationSettings { MaxDurability = 1024, WearPerUse = 0.25f, BrokenDrop = "game:firewood", BrokenDropQuantity = 2 },
        ["brickfurnace"] = new StationSettings { MaxDurability = 2048, WearPerUse = 4f, BrokenDrop = "game:burnedbrick-fire", BrokenDropQuantity = 3 },
        ["ovencontroller"] = new StationSettings { MaxDurability = 1536, WearPerUse = 4f, BrokenDrop = "game:stone-{rock}", BrokenDropQuantity = 4 },
        ["pulverizer"] = new StationSettings { MaxDurability = 2048, WearPerUse = 0.4f, BrokenDrop = "game:firewood", BrokenDropQuantity = 4 },
        ["helvehammer"] = new StationSettings { MaxDurability = 1024, WearPerUse = 0.045f, BrokenDrop = "game:firewood", BrokenDropQuantity = 3 }
    };
}

/// <summary>
/// The field defaults apply only to entries built without them, and every entry in
/// StationsConfig.Types overrides all four.
/// </summary>
public class StationSettings
{
    public int MaxDurability = 1000;
    public float WearPerUse = 1f;
    public string BrokenDrop = "game:firewood";
    public int BrokenDropQuantity = 2;
}
