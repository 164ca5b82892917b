/*
 * Runs a timed station repair: with this hammer in the right hand and a repair kit in the left,
 * the player holds interact on an active station. Start checks the kit against the station and, if
 * it fits, stores the start time and hit count as entity attributes; the presence of the start
 * attribute marks a repair in progress for Step, Stop and the animation. Step plays a hit every
 * HitInterval seconds and keeps going until the kit's RepairSeconds have passed, ending early once
 * the setup no longer qualifies. Stop, on the server only, confirms that the full time has passed,
 * repairs the station by the configured points, uses up one kit and wears the hammer.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace IxdeTo.Balance.Stations;

/// <summary>
/// Repairs a station that needs it, with a repair kit held in the other hand.
/// The hit loop is our own.
/// </summary>
public class CollectibleBehaviorRepairHammer(CollectibleObject collObj) : CollectibleBehavior(collObj)
{
    public const string Code = "IxdeToRepairHammer";

    /// <summary>
    /// Attribute keys on the player entity; StartKey's presence is what marks a repair in progress.
    /// </summary>
    private const string StartKey = "lhbalancesync:repairStart";
    private const string HitsKey = "lhbalancesync:repairHits";
    /// <summary>
    /// Seconds between hits: a hold produces hits at 0.6, 1.2, 1.8 seconds and so on.
    /// </summary>
    private const float HitInterval = 0.6f;

    /// <summary>
    /// Needs a hammer in the right hand, any kit in the left and an active station that needs
    /// repair; the kit type is not compared here.
    /// </summary>
    public static bool WantsToRepair(IPlayer? player, BEBehaviorOwnedStation? station)
    {
        var entityPlayer = player?.Entity;
        if (entityPlayer == null || station is not { Active: true, NeedsRepair: true })
        {
            return false;
        }
        var holdsHammer = entityPlayer.RightHandItemSlot?.Itemstack?.Collectible.HasBehavior<CollectibleBehaviorRepairHammer>() == true;
        return holdsHammer && Kit(entityPlayer) != null;
    }

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel,
                                             EntitySelection? entitySel, bool firstEvent,
                                             ref EnumHandHandling handHandling, ref EnumHandling handling)
    {
        // Cleared first, so a start time left from an earlier use never carries over.
        byEntity.Attributes.RemoveAttribute(StartKey);
        var kit = Kit(byEntity);
        var station = blockSel == null ? null : StationRules.Get(byEntity.World, blockSel.Position);
        // Only the first event of a press starts a repair; in other cases handling stays untouched
        // for other behaviors.
        if (!firstEvent || kit == null || station == null || !station.Active)
        {
            return;
        }
        // From here on the press is claimed even when the kit is refused, so an error press does
        // nothing else.
        handHandling = EnumHandHandling.PreventDefault;
        handling = EnumHandling.PreventSubsequent;
        var problem = Problem(station, kit);
        if (problem != null)
        {
            ShowError(byEntity, problem);
            return;
        }
        byEntity.Attributes.SetLong(StartKey, byEntity.World.ElapsedMilliseconds);
        byEntity.Attributes.SetInt(HitsKey, 0);
    }

    public override bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
                                            BlockSelection? blockSel, EntitySelection? entitySel,
                                            ref EnumHandling handling)
    {
        if (!byEntity.Attributes.HasAttribute(StartKey))
        {
            return false;
        }
        handling = EnumHandling.PreventSubsequent;
        var kit = Kit(byEntity);
        if (!CanRepair(byEntity, blockSel, kit))
        {
            return false;
        }
        // Example: secondsUsed 1.3 gives 2 hits; with a stored count of 1, one Hit plays and the
        // count becomes 2. At most one Hit plays per step.
        var hits = (int)(secondsUsed / HitInterval);
        if (hits > byEntity.Attributes.GetInt(HitsKey))
        {
            byEntity.Attributes.SetInt(HitsKey, hits);
            Hit(byEntity, blockSel!, kit!);
        }
        // Returning false ends the hold once RepairSeconds is reached.
        return secondsUsed < kit!.RepairSeconds;
    }

    public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
                                            BlockSelection? blockSel, EntitySelection? entitySel,
                                            ref EnumHandling handling)
    {
        if (!byEntity.Attributes.HasAttribute(StartKey))
        {
            return;
        }
        handling = EnumHandling.PreventSubsequent;
        // The start time is read and removed before the checks, so every later return still ends
        // the repair.
        var startTime = byEntity.Attributes.GetLong(StartKey);
        byEntity.Attributes.RemoveAttribute(StartKey);
        var world = byEntity.World;
        var kit = Kit(byEntity);
        // The client stops after cleanup; the server checks again in case the station or kit
        // changed during the hold.
        if (world.Side != EnumAppSide.Server || !CanRepair(byEntity, blockSel, kit))
        {
            return;
        }
        // Allows 0.1 s of slack, so with RepairSeconds 3, 2900 ms is enough; this uses world time,
        // not the secondsUsed value.
        if (world.ElapsedMilliseconds - startTime < (kit!.RepairSeconds - 0.1f) * 1000)
        {
            return;
        }
        // CanRepair above has already confirmed that a station is there.
        StationRules.Get(world, blockSel!.Position)!.Repair(StationRules.Config.KitRepairPoints);
        var kitSlot = byEntity.LeftHandItemSlot;
        // The kit is taken from the left-hand slot, the same one Kit read.
        kitSlot.TakeOut(1);
        kitSlot.MarkDirty();
        DamageHammer(world, byEntity, slot, StationRules.Config.HammerRepairDamage);
        world.PlaySoundAt(new AssetLocation("game:sounds/effect/woodswitch"), blockSel.Position,
                          0, null, true, 16);
        ((byEntity as EntityPlayer)?.Player as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup,
                                                                          Lang.Get("lhbalancesync:repair-done"),
                                                                          EnumChatType.Notification);
    }

    public override bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity,
                                              BlockSelection? blockSel, EntitySelection? entitySel,
                                              EnumItemUseCancelReason cancelReason, ref EnumHandling handling)
    {
        // Removing StartKey stops Step, Stop and the animation from acting; returning true allows
        // the cancel.
        byEntity.Attributes.RemoveAttribute(StartKey);
        return true;
    }

    public override string? GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity forEntity,
                                                  ref EnumHandling handling)
    {
        if (!forEntity.Attributes.HasAttribute(StartKey))
        {
            return null;
        }
        handling = EnumHandling.PreventSubsequent;
        return "smithing";
    }

    /// <summary>
    /// Damages through DamageItem, then forces the full loss if less came off, while always leaving
    /// at least 1 durability.
    /// </summary>
    private static void DamageHammer(IWorldAccessor world, EntityAgent byEntity, ItemSlot slot, int amount)
    {
        var stack = slot.Itemstack;
        if (stack == null)
        {
            return;
        }
        var remaining = stack.Collectible.GetRemainingDurability(stack);
        stack.Collectible.DamageItem(world, byEntity, slot, amount, true);
        // If the stack broke or was replaced, nothing more is adjusted.
        if (slot.Itemstack != stack)
        {
            return;
        }
        var left = stack.Collectible.GetRemainingDurability(stack);
        // Example: remaining 10 and amount 4 with only 2 lost sets 6; remaining 3 and amount 4
        // sets max(1, -1) = 1.
        if (remaining - left >= amount)
        {
            return;
        }
        stack.Collectible.SetDurability(stack, Math.Max(1, remaining - amount));
        slot.MarkDirty();
    }

    /// <summary>
    /// The repair kit goes in the left hand, so the carried hammer never has to let go of the block.
    /// </summary>
    private static ItemRepairKit? Kit(EntityAgent entity)
    {
        return entity.LeftHandItemSlot?.Itemstack?.Collectible as ItemRepairKit;
    }

    /// <summary>
    /// Why this kit can not repair this station, or null when it can.
    /// </summary>
    private static string? Problem(BEBehaviorOwnedStation station, ItemRepairKit kit)
    {
        // The order of checks decides which message shows: part, then not repairable, wrong kit,
        // and not needing repair last.
        if (station.IsPart)
        {
            return Lang.Get("lhbalancesync:repair-part");
        }
        if (!station.Repairable)
        {
            return Lang.Get("lhbalancesync:repair-notrepairable");
        }
        if (station.RepairKit != kit.KitType)
        {
            // The wrong-kit message names the kit the station asks for.
            return Lang.Get("lhbalancesync:repair-wrongkit",
                            Lang.Get("lhbalancesync:item-repairkit-" + station.RepairKit));
        }
        if (!station.NeedsRepair)
        {
            return Lang.Get("lhbalancesync:repair-notneeded");
        }
        return null;
    }

    private static bool CanRepair(EntityAgent byEntity, BlockSelection? blockSel, ItemRepairKit? kit)
    {
        var station = blockSel == null ? null : StationRules.Get(byEntity.World, blockSel.Position);
        // Same checks as at the start, repeated on every step and at stop.
        return kit != null && station is { Active: true } && Problem(station, kit) == null;
    }

    private static void Hit(EntityAgent byEntity, BlockSelection blockSel, ItemRepairKit kit)
    {
        var world = byEntity.World;
        var byPlayer = (byEntity as EntityPlayer)?.Player;
        if (kit.HitSound != null)
        {
            world.PlaySoundAt(new AssetLocation(kit.HitSound), blockSel.Position,
                              0, byPlayer, true, 16);
        }
        // Particles appear at the exact point hit on the block.
        var hit = blockSel.Position.ToVec3d().Add(blockSel.HitPosition);
        world.SpawnCubeParticles(blockSel.Position, hit, 0.25f, 6, 0.5f, byPlayer, null);
    }

    /// <summary>
    /// Only a client API shows the error; elsewhere the cast gives null and nothing happens.
    /// </summary>
    private static void ShowError(EntityAgent byEntity, string text)
    {
        (byEntity.World.Api as ICoreClientAPI)
            ?.TriggerIngameError(byEntity, "lhbalancesync-repair", text);
    }
}
