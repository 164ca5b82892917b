/*
 * Describes which machines have replaceable pieces and how each piece is detected and turned into
 * scrap. Each MachinePart pairs a wildcard item code with a reader that inspects the machine's own
 * fields or its surroundings, because the machines keep no slot per piece. MachineParts holds a
 * fixed table keyed by station type, which callers look up by a behaviour's station type. Scrap
 * codes may carry {variant} placeholders that are filled in from the broken piece's own variants.
 * LinkedParts follows a helve hammer's reflected toggle link to the toggle's owned-station
 * behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Util;
using Vintagestory.GameContent.Mechanics;

namespace IxdeTo.Balance.Stations;

/// <summary>
/// A replaceable piece of a machine. The machines expose their pieces as state rather than as
/// slots, so <see cref="IsInstalled"/> reads that state back to see whether one is in.
/// </summary>
public class MachinePart
{
    /// <summary>
    /// Identifies the piece within its station, such as "head"; the install and drop patches
    /// compare parts by this key, not by item code.
    /// </summary>
    public string Key;

    /// <summary>The piece's own wildcard, spelled the way the block spawns it.</summary>
    public AssetLocation ItemCode;

    /// <summary>Whether this piece is in the machine, read from the machine's state.</summary>
    public Func<BlockEntity, bool> IsInstalled;

    /// <summary>
    /// Stacks with no collectible or no code never match.
    /// </summary>
    public bool Matches(ItemStack stack) =>
        stack?.Collectible?.Code != null && WildcardUtil.Match(ItemCode, stack.Collectible.Code);

    /// <summary>
    /// Defaults to one piece of firewood when a table entry sets no scrap of its own.
    /// </summary>
    public string Scrap = "game:firewood";

    public int ScrapQuantity = 1;

    /// <summary>
    /// What a smashed piece leaves behind: whatever <see cref="Scrap"/> names with the piece's own
    /// variant filled in. The same <paramref name="dropQuantityMultiplier"/> that drops the
    /// machine's own drops scales it.
    /// </summary>
    public ItemStack[] ScrapFor(IWorldAccessor world, ItemStack part, float dropQuantityMultiplier)
    {
        // A null or empty scrap code, or a zero or negative quantity, means the piece leaves
        // nothing behind.
        if (string.IsNullOrEmpty(Scrap) || ScrapQuantity <= 0)
        {
            return Array.Empty<ItemStack>();
        }

        var scrapCode = Scrap;
        // Each variant of the broken piece replaces its {key} placeholder, so
        // "game:metalbit-{metal}" on a head whose metal variant is copper becomes
        // "game:metalbit-copper".
        foreach (var (key, value) in part.Collectible.Variant)
        {
            scrapCode = scrapCode.Replace("{" + key + "}", value);
        }

        var code = new AssetLocation(scrapCode);
        // Math.Round uses banker's rounding, so 20 × 0.5 gives 10, while 1 × 0.5 and 1 × 0.4 both
        // give 0 and therefore no drop.
        var quantity = (int)Math.Round(ScrapQuantity * dropQuantityMultiplier);
        // The code is tried as an item first and then as a block; if neither resolves, the result
        // is empty.
        if (world.GetItem(code) is { } item && quantity > 0)
        {
            return new[] { new ItemStack(item, quantity) };
        }

        return world.GetBlock(code) is { } block && quantity > 0
            ? new[] { new ItemStack(block, quantity) }
            : Array.Empty<ItemStack>();
    }
}

/// <summary>Which machines carry durable parts, and how to read them from a block entity.</summary>
public static class MachineParts
{
    /// <summary>
    /// Both pounders share one item code and are told apart only by Key and by which of the
    /// pulverizer's flags each one reads.
    /// </summary>
    private static readonly Dictionary<string, MachinePart[]> ByStation = new()
    {
        ["pulverizer"] = new[]
        {
            Part("axle", "game:pulverizertoggle-*", be => be is BEPulverizer p && p.hasAxle),
            Part("pounderL", "game:pounder-*", be => be is BEPulverizer p && p.hasLPounder),
            Part("pounderR", "game:pounder-*", be => be is BEPulverizer p && p.hasRPounder),
        },
        ["helvehammer"] = new[]
        {
            new MachinePart
            {
                // A head breaks into 20 metal bits of its own metal, before the drop multiplier.
                Key = "head", ItemCode = new AssetLocation("game:helvehammer-*"),
                IsInstalled = be => be is BEHelveHammer hammer && hammer.HammerStack != null,
                Scrap = "game:metalbit-{metal}", ScrapQuantity = 20,
            },
        },
        ["sawmill"] = new[]
        {
            Part("sash", "immersivewoodworking:sawmillsash", Field("hasSash")),
            Part("crankshaft", "immersivewoodworking:sawmillcrankshaft", Field("hasCrankshaft")),
            Part("levers", "immersivewoodworking:sawmilllevers", Field("hasLevers")),
            Part("carriage", "immersivewoodworking:sawmillcarriage", Field("hasCarriage")),
        },
        ["chopper"] = new[]
        {
            Part("drive", "immersivewoodworking:chopperdrive", Field("hasDrive")),
            Part("arm", "immersivewoodworking:chopperarm", Field("hasArm")),
        },
        ["brickfurnace"] = new[]
        {
            new MachinePart
            {
                // Counts as installed when the block directly above has a path starting with
                // "brickfurnacechimney"; with a null Api the comparison is false. It never leaves
                // scrap.
                Key = BrickFurnacePatches.ChimneyKey, ItemCode = new AssetLocation("industrialstory:brickfurnacechimney-*"),
                IsInstalled = be => be.Api?.World.BlockAccessor.GetBlock(be.Pos.UpCopy())?.Code?
                    .Path.StartsWith("brickfurnacechimney") == true,
                Scrap = null, ScrapQuantity = 0,
            },
        },
    };

    /// <summary>
    /// A null or unknown station type gives an empty array, so callers can always enumerate the
    /// result.
    /// </summary>
    public static MachinePart[] For(string stationType) =>
        stationType is not null && ByStation.TryGetValue(stationType, out var parts)
            ? parts
            : Array.Empty<MachinePart>();

    /// <summary>
    /// Flattens the table into station type and part pairs, with one pair per part.
    /// </summary>
    public static IEnumerable<(string StationType, MachinePart Part)> All() =>
        ByStation.SelectMany(pair => pair.Value.Select(part => (pair.Key, part)));

    /// <summary>
    /// The owned toggle a helve hammer is wired to, read through vanilla's own link.
    /// </summary>
    public static IEnumerable<BEBehaviorOwnedStation> LinkedParts(BlockEntity machine)
    {
        // Other machines have no linked parts.
        if (machine is not BEHelveHammer helve)
        {
            yield break;
        }

        // Reads the private mptoggle field by reflection; a missing toggle or behaviour yields
        // nothing.
        var toggle = Traverse.Create(helve).Field("mptoggle").GetValue<BEBehaviorMPToggle>()?.Blockentity;
        // A toggle is yielded only when its behaviour is marked as a part.
        if (toggle?.GetBehavior<BEBehaviorOwnedStation>() is { IsPart: true } part)
        {
            yield return part;
        }
    }

    private static MachinePart Part(string key, string itemCode, Func<BlockEntity, bool> isInstalled) =>
        new() { Key = key, ItemCode = new AssetLocation(itemCode), IsInstalled = isInstalled };

    /// <summary>
    /// Reads the named field by reflection on each call; anything but a boxed true, including null,
    /// counts as not installed.
    /// </summary>
    private static Func<BlockEntity, bool> Field(string name) => be =>
        Traverse.Create(be).Field(name).GetValue() is true;
}
