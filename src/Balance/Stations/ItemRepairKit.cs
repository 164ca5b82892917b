/*
 * A held item whose "type" variant names its trade and whose attributes give a repair time and a
 * sound. Using it on an active owned station only blocks the default use and, on the client, shows
 * a how-to message.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace IxdeTo.Balance.Stations;

public class ItemRepairKit : Item
{
    public const string ClassName = "IxdeToRepairKit";

    public string KitType => Variant["type"];

    /// <summary>
    /// Falls back to 3 seconds both when the attribute is absent and when the item has no
    /// attributes at all.
    /// </summary>
    public float RepairSeconds => Attributes?["repairSeconds"].AsFloat(3f) ?? 3f;

    public string HitSound => Attributes?["hitSound"].AsString();

    /// <summary>
    /// Any null along the chain, including a missing player or an empty slot, yields false.
    /// </summary>
    public static bool IsHeldBy(IPlayer player) =>
        player?.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible is ItemRepairKit;

    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        var station = blockSel is null ? null : StationRules.Get(byEntity.World, blockSel.Position);
        // Later events, empty air and inactive or unowned blocks all fall through to the normal
        // item behaviour.
        if (!firstEvent || station is null || !station.Active)
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling);
            return;
        }

        handling = EnumHandHandling.PreventDefault;
        (byEntity.World.Api as ICoreClientAPI)
            ?.TriggerIngameError(byEntity, "lhbalancesync-repair-howto", Lang.Get("lhbalancesync:repair-howto"));
    }
}
