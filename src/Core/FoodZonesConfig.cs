/*
 * Holds food-zone tuning as plain data: gain and thirst multipliers, a zone border, a score
 * threshold, weights for named preparation steps, and lists of food and drink code patterns.
 */
using System.Collections.Generic;

namespace IxdeTo.Core;

public class FoodZonesConfig
{
    public bool Enabled = true;
    public float ZoneBorder = 0.75f;
    public float BaseGainMultiplier = 2f;
    public float PremiumGainMultiplier = 0.5f;
    public float PremiumDietMultiplier = 0.5f;
    public float ThirstBaseMultiplier = 2f;
    public float ThirstPremiumMultiplier = 0.5f;
    public float GoodScore = 18f;

    /// <summary>
    /// Keyed by step name. The weights run from 1 to 3, and oven is the only step weighted 3.
    /// </summary>
    public Dictionary<string, double> StepWeights = new()
    {
        ["grid"] = 1,
        ["barrel"] = 2,
        ["cookingpot"] = 1,
        ["mixingbowl"] = 2,
        ["kneading"] = 2,
        ["simmering"] = 1,
        ["oven"] = 3,
        ["fire"] = 1,
        ["time"] = 1,
        ["press"] = 2,
        ["quern"] = 2,
        ["pulverizer"] = 2,
        ["distill"] = 2
    };

    /// <summary>
    /// GoodFood and SimpleFood start as empty arrays, unlike SimpleDrinks.
    /// </summary>
    public string[] GoodFood = new string[0];

    public string[] SimpleFood = new string[0];

    /// <summary>
    /// Entries may hold * wildcards, either in the namespace as in *:waterportion* or at the end as
    /// in expandedfoods:dressing-*.
    /// </summary>
    public string[] SimpleDrinks = new[]
    {
        "*:waterportion*", "game:boilingwaterportion", "game:saltwaterportion", "butchering:bloodportion",
        "expandedfoods:birchsapportion", "expandedfoods:maplesapportion", "game:vinegarportion", "expandedfoods:soysauce",
        "expandedfoods:fishsauce", "expandedfoods:dressing-*", "expandedfoods:foodoilportion-*", "expandedfoods:yeastwaterportion",
        "expandedfoods:peanutliquid-*", "expandedfoods:brothportion-*"
    };
}
