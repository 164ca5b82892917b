/*
 * Defines schematic settings as plain data: three named tiers with cell, blot and sway numbers,
 * and a table giving each schematic code a tier and a durability. It also holds a table of block
 * codes gated behind schematics, and a list of anvil codes with a durability multiplier. The
 * tables are linked only by strings: every Tier value names a key of Tiers, and every Gates value
 * names a key of Types. Several keys end in a * wildcard, so they are patterns rather than single
 * codes. Nothing in this class checks that these links hold.
 */
using System.Collections.Generic;

namespace IxdeTo.Core;

public class SchematicsConfig
{
    public bool Enabled = true;
    public int InkQuillDurability = 96;
    public float CopyCellsMul = 1.5f;
    public float MerchantSwayMul = 0.66f;
    public float FailWear = 0.2f;

    /// <summary>
    /// Keyed by the tier names used in SchematicSettings.Tier. Cells and Sway rise with the tier,
    /// from 16, 26 and 38 and from 5, 7 and 9. All three tiers set Blots to 2 instead of the class
    /// default of 4.
    /// </summary>
    public Dictionary<string, SchematicTierSettings> Tiers = new()
    {
        ["simple"] = new SchematicTierSettings { Cells = 16, Blots = 2, Sway = 5 },
        ["rare"] = new SchematicTierSettings { Cells = 26, Blots = 2, Sway = 7 },
        ["secret"] = new SchematicTierSettings { Cells = 38, Blots = 2, Sway = 9 }
    };

    // Per-schematic: Tier, Durability.
    public Dictionary<string, SchematicSettings> Types = new()
    {
        ["game:schematic-glider"] = new SchematicSettings { Tier = "secret", Durability = 1 },
        ["game:schematic-customtranslocator"] = new SchematicSettings { Tier = "secret", Durability = 1 },

        ["betterruins:br-schematic-textureflipper"] = new SchematicSettings { Tier = "rare", Durability = 10 },
        ["betterruins:br-schematic-ancient"] = new SchematicSettings { Tier = "simple", Durability = 320 },
        ["betterruins:br-schematic-mechanical"] = new SchematicSettings { Tier = "rare", Durability = 16 },
        ["betterruins:br-schematic-jonaspart"] = new SchematicSettings { Tier = "rare", Durability = 8 },
        ["betterruins:br-schematic-jonasassembly"] = new SchematicSettings { Tier = "rare", Durability = 8 },
        ["betterruins:br-schematic-jonaslamp"] = new SchematicSettings { Tier = "rare", Durability = 16 },
        ["betterruins:br-schematic-farmer"] = new SchematicSettings { Tier = "rare", Durability = 64 },
        ["betterruins:br-schematic-shipwright"] = new SchematicSettings { Tier = "simple", Durability = 64 },
        ["betterruins:br-schematic-alchemist"] = new SchematicSettings { Tier = "simple", Durability = 10 },
        ["betterruins:br-schematic-artisan"] = new SchematicSettings { Tier = "rare", Durability = 16 },
        ["betterruins:br-schematic-cartwright"] = new SchematicSettings { Tier = "rare", Durability = 4 },
        ["betterruins:br-schematic-weaver"] = new SchematicSettings { Tier = "simple", Durability = 16 },
        ["betterruins:br-schematic-pipes"] = new SchematicSettings { Tier = "simple", Durability = 16 },
        ["betterruins:br-schematic-gaslamp"] = new SchematicSettings { Tier = "simple", Durability = 16 },
        ["betterruins:br-schematic-carpenter"] = new SchematicSettings { Tier = "simple", Durability = 16 },
        ["betterruins:br-schematic-bed"] = new SchematicSettings { Tier = "simple", Durability = 16 },
        ["betterruins:br-schematic-table"] = new SchematicSettings { Tier = "simple", Durability = 16 },
        ["betterruins:br-schematic-book"] = new SchematicSettings { Tier = "simple", Durability = 16 },
        ["betterruins:br-schematic-candle"] = new SchematicSettings { Tier = "simple", Durability = 32 },
        ["betterruins:br-schematic-banner"] = new SchematicSettings { Tier = "simple", Durability = 16 },
        ["betterruins:br-schematic-chest"] = new SchematicSettings { Tier = "simple", Durability = 16 },
        ["betterruins:br-schematic-crate"] = new SchematicSettings { Tier = "simple", Durability = 16 },
        ["betterruins:br-schematic-door"] = new SchematicSettings { Tier = "simple", Durability = 16 },
        ["betterruins:br-schematic-gravedigger"] = new SchematicSettings { Tier = "simple", Durability = 16 },
        ["betterruins:br-schematic-palisade"] = new SchematicSettings { Tier = "simple", Durability = 16 },
        ["betterruins:br-schematic-road"] = new SchematicSettings { Tier = "rare", Durability = 320 },
        ["betterruins:br-schematic-roofing"] = new SchematicSettings { Tier = "rare", Durability = 640 },
        ["betterruins:br-schematic-stone"] = new SchematicSettings { Tier = "rare", Durability = 1280 },
        ["betterruins:br-schematic-wood"] = new SchematicSettings { Tier = "simple", Durability = 320 },
        ["betterruins:br-schematic-toymaker"] = new SchematicSettings { Tier = "simple", Durability = 16 },

        ["portcullis:schematic-secretdoor"] = new SchematicSettings { Tier = "rare", Durability = 2 },
        ["cartwrightscaravan:cartschematics-carts"] = new SchematicSettings { Tier = "rare", Durability = 8 },
        ["cartwrightscaravan:cartschematics-signs"] = new SchematicSettings { Tier = "simple", Durability = 4 },
        ["maltiezfirearms:schematic-flintlock"] = new SchematicSettings { Tier = "rare", Durability = 2 },
        ["dresstoimpress:schematic"] = new SchematicSettings { Tier = "rare", Durability = 8 },
        ["lhinsignia:blueprint-*"] = new SchematicSettings { Tier = "rare", Durability = 2 },

        ["lhbalancesync:settlementschematic-estate"] = new SchematicSettings { Tier = "secret", Durability = 5 },
        ["lhbalancesync:settlementschematic-barony"] = new SchematicSettings { Tier = "secret", Durability = 10 },
        ["lhbalancesync:settlementschematic-county"] = new SchematicSettings { Tier = "secret", Durability = 2 },
        ["lhbalancesync:settlementschematic-margraviate"] = new SchematicSettings { Tier = "secret", Durability = 48 }
    };

    // Block gates: block code mapped to the schematic it requires.
    public Dictionary<string, string> Gates = new()
    {
        ["game:sail"] = "lhbalancesync:settlementschematic-estate",
        ["game:sail-large-*"] = "lhbalancesync:settlementschematic-estate",
        ["game:windmillrotor-metal-*"] = "lhbalancesync:settlementschematic-estate",
        ["millwright:sailcentered"] = "lhbalancesync:settlementschematic-barony",
        ["millwright:sailangled"] = "lhbalancesync:settlementschematic-barony",
        ["millwright:sailwide"] = "lhbalancesync:settlementschematic-barony",
        ["millwright:windmillrotor-*"] = "lhbalancesync:settlementschematic-barony",
        ["millwright:windmillrotorud-*"] = "lhbalancesync:settlementschematic-barony",
        ["game:waterwheel-*"] = "lhbalancesync:settlementschematic-barony",
        ["game:refractorybricks-good-*"] = "lhbalancesync:settlementschematic-margraviate"
    };

    /// <summary>
    /// Lists six anvil codes in full, without wildcards, one for each metal named.
    /// UncertifiedDurabilityMul below is a plain 0.5 factor kept next to it.
    /// </summary>
    public string[] Certify = new[]
    {
        "game:anvil-tinbronze", "game:anvil-bismuthbronze", "game:anvil-blackbronze",
        "game:anvil-iron", "game:anvil-meteoriciron", "game:anvil-steel"
    };

    public float UncertifiedDurabilityMul = 0.5f;
}

/// <summary>
/// These defaults are fallbacks for tier entries built without them. The three tiers in
/// SchematicsConfig.Tiers override Cells, Blots and Sway.
/// </summary>
public class SchematicTierSettings
{
    public int Cells = 16;
    public int Blots = 4;
    public float Sway = 1;
}

/// <summary>
/// Tier is a string, not a reference, so it has to match a key of SchematicsConfig.Tiers, and the
/// default "simple" is one of them. Durability defaults to 16, the value most entries in Types also
/// use. Across Types it ranges from 1 for the glider and custom translocator to 1280 for the stone
/// schematic.
/// </summary>
public class SchematicSettings
{
    public string Tier = "simple";
    public int Durability = 16;
}
