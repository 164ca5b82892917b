/*
 * Reads station metadata from the block's JSON properties and routes placing, breaking, drops and
 * hover info through the block entity's BEBehaviorOwnedStation. On breaking, it takes over from
 * the default handling so that drops are built while the block entity's wear state can still be
 * read. GetDrops first gathers what every other behavior and the block's own drop list would give.
 * ApplyToDrops then rewrites that list: installed parts and the station stack get their remaining
 * durability written in, or turn into scrap or remains once worn to zero. Without the block entity
 * behavior at the position, the vanilla result passes through unchanged.
 */
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Stations;

/// <summary>
/// Marks a block as one of our stations. Besides the type, it carries the repair kit it takes.
/// </summary>
public class BlockBehaviorOwnedStation(Block block) : BlockBehavior(block)
{
    /// <summary>
    /// Read from the "station" property; BrokenDrops looks up the station settings by this value.
    /// </summary>
    public string? StationType { get; private set; }
    /// <summary>
    /// Read from the "repairKit" property.
    /// </summary>
    public string? RepairKit { get; private set; }
    /// <summary>
    /// Set from "infoViaBlock"; liquid containers count as set regardless, see InfoViaBlock.
    /// </summary>
    private bool _infoViaBlock;

    /// <summary>
    /// It shows where the hover info comes from. A block entity adds its own under the name,
    /// and would show the info twice.
    /// </summary>
    public bool InfoViaBlock => _infoViaBlock || block is BlockLiquidContainerBase;

    /// <summary>
    /// Read from the "part" property.
    /// </summary>
    public bool IsPart { get; private set; }

    public override void Initialize(JsonObject properties)
    {
        base.Initialize(properties);
        // With no properties, both strings stay null and both flags stay false.
        if (properties == null)
        {
            return;
        }
        StationType = properties["station"].AsString();
        RepairKit = properties["repairKit"].AsString();
        _infoViaBlock = properties["infoViaBlock"].AsBool();
        IsPart = properties["part"].AsBool();
    }

    public override bool DoPlaceBlock(IWorldAccessor world, IPlayer? byPlayer, BlockSelection blockSel,
                                      ItemStack byItemStack, ref EnumHandling handling)
    {
        // Hands the position and placer to BEBehaviorOwnedStation; returning true with handling
        // untouched lets placement go on normally.
        BEBehaviorOwnedStation.ExpectPlacement(blockSel.Position, byPlayer);
        return true;
    }

    /// <summary>
    /// A station spawns its drops and removes itself, so its repair state reaches the drops.
    /// </summary>
    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer,
                                       float dropQuantityMultiplier, ref EnumHandling handling)
    {
        // Blocks whose block entity lacks the station behavior break the normal way.
        if (block.GetBEBehavior<BEBehaviorOwnedStation>(pos) == null)
        {
            return;
        }
        // PreventDefault stops the block's own break handling, so drops are spawned only once, by
        // SpawnDropsAndRemoveBlock.
        handling = EnumHandling.PreventDefault;
        block.SpawnDropsAndRemoveBlock(world, pos, byPlayer, dropQuantityMultiplier);
    }

    public override string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        // When the block entity shows its own info, returning empty keeps the wear lines from
        // appearing twice.
        if (!InfoViaBlock)
        {
            return "";
        }
        var station = block.GetBEBehavior<BEBehaviorOwnedStation>(pos);
        if (station == null)
        {
            return "";
        }

        var text = new StringBuilder();
        // A blank line separates the station info from the description shown above it.
        if (HasDescription())
        {
            text.AppendLine();
        }
        station.AppendInfo(forPlayer, text);
        return text.ToString();
    }

    /// <summary>
    /// Whether the block has its own description key, so the station info goes below it.
    /// </summary>
    private bool HasDescription()
    {
        if (block is BlockLiquidContainerBase || block.Code == null)
        {
            return false;
        }
        // Example: domain "game", item class Block and path "quern-granite" give
        // "game:blockdesc-quern-granite"; a lookup result equal to the key is treated as no
        // description.
        var key = block.Code.Domain + ":" + block.ItemClass.ToString().ToLowerInvariant()
                + "desc-" + block.Code.Path;
        return Lang.GetMatching(key) != key;
    }

    /// <summary>
    /// Vanilla drops sometimes come from BlockEntities, not through OnBlockBroken. It's one list, and we call vanilla.
    /// Server-only. It runs for every destroyed block, so rules off costs nothing.
    /// </summary>
    public override ItemStack[]? GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer,
                                          ref float dropChanceMultiplier, ref EnumHandling handling)
    {
        // Returning null with handling left as PassThrough leaves the drops to the other behaviors
        // and the block.
        if (world.Side != EnumAppSide.Server || !StationRules.Enabled)
        {
            return null;
        }
        if (block.GetBEBehavior<BEBehaviorOwnedStation>(pos) == null)
        {
            return null;
        }
        // PreventSubsequent makes this list final; DefaultDrops has already gathered the other
        // behaviors' drops, so they are kept.
        handling = EnumHandling.PreventSubsequent;
        return ApplyToDrops(world, pos, byPlayer,
            DefaultDrops(world, pos, byPlayer, dropChanceMultiplier), dropChanceMultiplier);
    }

    /// <summary>
    /// The stack carries the durability onto the block. Once worn to nothing it breaks down into its remains.
    /// </summary>
    public ItemStack[]? ApplyToDrops(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer,
                                     ItemStack[]? drops, float dropChanceMultiplier)
    {
        // Null drops, the client side or disabled rules hand the list back unchanged.
        if (drops == null || world.Side != EnumAppSide.Server || !StationRules.Enabled)
        {
            return drops;
        }
        var station = block.GetBEBehavior<BEBehaviorOwnedStation>(pos);
        if (station == null)
        {
            return drops;
        }
        // Wear is read once before the loop; it depends on the breaking player.
        var stationDurability = station.DurabilityAfterBreak(byPlayer);
        // A copy, so each matched part can be removed and two equal stacks cannot both match the
        // same installed part.
        var parts = station.InstalledParts.ToList();
        var result = new List<ItemStack>();
        foreach (var stack in drops)
        {
            if (stack == null)
            {
                continue;
            }
            // Parts are matched before the station check, so a part stack is never treated as the
            // station itself.
            var part = parts.FirstOrDefault(candidate => candidate.Matches(stack));
            if (part != null)
            {
                parts.Remove(part);
                var partDurability = station.PartDurabilityAfterBreak(part.Key, byPlayer);
                // A part at 0 or below becomes its scrap stacks; a remaining 3.2 is rounded up and
                // stored as 4.
                if (partDurability <= 0)
                {
                    result.AddRange(part.ScrapFor(world, stack, dropChanceMultiplier));
                }
                else
                {
                    stack.Collectible.SetDurability(stack, (int)Math.Ceiling(partDurability));
                    result.Add(stack);
                }
                continue;
            }
            var ownStation = stack.Block?.GetBehavior<BlockBehaviorOwnedStation>() != null;
            // Stacks of other blocks, and station stacks whose max durability is 1 or less, pass
            // through untouched because they hold no wear.
            if (!ownStation || stack.Collectible.GetMaxDurability(stack) <= 1)
            {
                result.Add(stack);
                continue;
            }
            // A station worn to zero or below yields its remains instead of itself.
            if (stationDurability <= 0)
            {
                result.AddRange(BrokenDrops(world, dropChanceMultiplier));
                continue;
            }
            // MarkDrop receives the stack before its durability is set.
            station.MarkDrop(stack);
            stack.Collectible.SetDurability(stack, (int)Math.Ceiling(stationDurability));
            result.Add(stack);
        }
        return result.ToArray();
    }

    /// <summary>
    /// The drop list the block would give by itself.
    /// </summary>
    private ItemStack[]? DefaultDrops(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer,
                                      float dropChanceMultiplier)
    {
        // Mirrors the block's normal drop gathering with this behavior skipped, so GetDrops does
        // not call itself.
        var result = new List<ItemStack>();
        var handled = false;
        foreach (var behavior in block.BlockBehaviors)
        {
            if (behavior == this)
            {
                continue;
            }
            // Each behavior gets fresh handling and its own copy of the multiplier, so one
            // behavior's changes never reach the next.
            var handling = EnumHandling.PassThrough;
            var multiplier = dropChanceMultiplier;
            var drops = behavior.GetDrops(world, pos, byPlayer, ref multiplier, ref handling);
            if (handling == EnumHandling.PreventSubsequent)
            {
                // A behavior that claims the drops outright wins, discarding whatever earlier
                // behaviors added.
                return drops ?? [];
            }
            if (drops != null)
            {
                result.AddRange(drops);
            }
            if (handling == EnumHandling.PreventDefault)
            {
                // PreventDefault keeps the gathered behavior drops but skips the block's own Drops
                // list below.
                handled = true;
            }
        }
        if (handled || block.Drops == null)
        {
            return result.ToArray();
        }
        foreach (var drop in block.Drops)
        {
            // Each entry rolls its own random stack; null means the roll gave nothing.
            var stack = drop.ToRandomItemstackForPlayer(byPlayer, world, dropChanceMultiplier);
            if (stack == null)
            {
                continue;
            }
            result.Add(stack);
            // LastDrop ends the list after the first such entry that actually dropped.
            if (drop.LastDrop)
            {
                break;
            }
        }
        return result.ToArray();
    }

    /// <summary>
    /// What the station leaves behind once it has been worn down. The remains keep the variant of the one that broke down.
    /// </summary>
    private ItemStack[] BrokenDrops(IWorldAccessor world, float dropChanceMultiplier)
    {
        // No settings, or an empty BrokenDrop, means the station leaves nothing.
        var settings = StationRules.Settings(StationType);
        if (string.IsNullOrEmpty(settings?.BrokenDrop))
        {
            return [];
        }
        var brokenDrop = settings.BrokenDrop;
        foreach (var (key, value) in block.Variant)
        {
            // Example: BrokenDrop "game:scrap-{rock}" with variant rock=granite becomes
            // "game:scrap-granite".
            brokenDrop = brokenDrop.Replace("{" + key + "}", value);
        }
        var location = new AssetLocation(brokenDrop);
        // Example: BrokenDropQuantity 4 with multiplier 0.6 gives Math.Round(2.4) = 2; with 0.1 it
        // gives 0 and nothing drops.
        var quantity = (int)Math.Round(settings.BrokenDropQuantity * dropChanceMultiplier);
        // Items are looked up before blocks, so an item wins when both share the code.
        var output = world.GetItem(location) ?? (CollectibleObject?)world.GetBlock(location);
        if (output == null || quantity <= 0)
        {
            return [];
        }
        return [new ItemStack(output, quantity)];
    }
}
