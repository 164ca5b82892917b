/*
 * Keeps a crafting station's owner and wear on its block entity, and holds the wear of the parts
 * installed in it, keyed by part. Callers ask TryUse and DenyIfBroken before a player works the
 * station, call Wear or WearBy after each use, and call Repair when a kit is applied. One wear
 * amount is taken from the station, its installed parts and its linked part stations, and the
 * station breaks once the lowest of them reaches zero. ApplyBrokenState locks a broken station's
 * input, and it runs on initialize, on load and on every break or repair. The server holds all of
 * this state, including its rule settings, and sends it to clients through the tree attributes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using IxdeTo.Balance.Schematics;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace IxdeTo.Balance.Stations;

// Block entity behavior for a crafting station: tracks its owner, its wear and its
// broken state. Non-owners are refused while use is locked.
public class BEBehaviorOwnedStation : BlockEntityBehavior
{
    public const string Code = "IxdeToOwnedStation";

    // OnBlockPlaced isn't handed the placing player, so the placement context is the
    // block position plus a thread-static player set just before the placement runs.
    [ThreadStatic]
    private static BlockPos _placingPos;
    [ThreadStatic]
    private static IPlayer _placingPlayer;

    /// <summary>
    /// Null or empty means unclaimed; TryUse then claims the station for the first non-creative
    /// user.
    /// </summary>
    private string _ownerUid;
    private string _ownerName;
    private string _lastUserUid;
    /// <summary>
    /// -1 means unset; Durability reads it as full MaxDurability and caps any stored value at
    /// MaxDurability.
    /// </summary>
    private float _durability = -1f;
    /// <summary>
    /// Set at placement from the stack: 1 for certified stacks, else the configured uncertified
    /// multiplier. It scales MaxDurability and decides Certified.
    /// </summary>
    private float _durabilityMul = 1f;

    // Remaining durability of installed parts, by part key.
    private readonly Dictionary<string, float> _partDurability = new();

    // Set when the saved data had no durability entry; untracked decorative stations
    // are broken in Initialize.
    private bool _loadedWithoutData;

    // Client-side copies of the server's settings, synced through the tree attributes.
    private bool _active;
    private bool _lockUse;
    private float _brokenPerishRate = 1f;

    private BlockBehaviorOwnedStation BlockStation
        => Block.GetBehavior<BlockBehaviorOwnedStation>();

    public string StationType => BlockStation?.StationType;
    public string RepairKit => BlockStation?.RepairKit;
    public bool Repairable => !string.IsNullOrEmpty(RepairKit);

    public bool OwnerNearby { get; private set; }

    public bool Broken { get; private set; }

    /// <summary>
    /// On the server these read the live rules; clients read the copies last synced through
    /// FromTreeAttributes.
    /// </summary>
    public bool Active => StationType != null
        && (Api?.Side != EnumAppSide.Server ? _active : StationRules.Enabled);

    public bool LockUse => Api?.Side != EnumAppSide.Server
        ? _lockUse
        : StationRules.LockUse;

    public float BrokenPerishRate => Api?.Side != EnumAppSide.Server
        ? _brokenPerishRate
        : StationRules.Config.BrokenPerishRate;

    public bool LastUserIsOwner => IsOwner(_lastUserUid);

    /// <summary>
    /// Example: Block.Durability 200 with multiplier 0.5 gives 100; the floor of 1 keeps a tiny
    /// multiplier from making the maximum zero.
    /// </summary>
    public int MaxDurability =>
        Math.Max(1, (int)(Block.Durability * _durabilityMul));

    // Uncertified stations are placed with a reduced max durability.
    public bool Certified => _durabilityMul >= 1f;

    public float Durability => _durability < 0f
        ? MaxDurability
        : Math.Min(_durability, MaxDurability);

    public bool IsPart => BlockStation?.IsPart ?? false;

    /// <summary>
    /// A part block has no installed parts of its own, so its list is always empty.
    /// </summary>
    public IEnumerable<MachinePart> InstalledParts => IsPart
        ? Enumerable.Empty<MachinePart>()
        : MachineParts.For(StationType).Where(part => part.IsInstalled(Blockentity));

    public IEnumerable<BEBehaviorOwnedStation> LinkedParts
        => MachineParts.LinkedParts(Blockentity);

    // Lowest durability across the station itself, its installed parts and linked parts.
    public float MachineDurability => InstalledParts
        .Select(part => PartDurability(part.Key))
        .Concat(LinkedParts.Select(part => part.Durability))
        .Append(Durability)
        .Min();

    /// <summary>
    /// True as soon as the station, any installed part or any linked part has lost durability, not
    /// only once it is broken.
    /// </summary>
    public bool NeedsRepair => Broken
        || Durability < MaxDurability
        || InstalledParts.Any(part => PartDurability(part.Key) < MaxDurability)
        || LinkedParts.Any(part => part.Durability < part.MaxDurability);

    /// <summary>
    /// A key with no recorded value counts as full. Recorded values are measured against the
    /// station's MaxDurability.
    /// </summary>
    public float PartDurability(string key)
        => _partDurability.TryGetValue(key, out var value) ? value : MaxDurability;

    public BEBehaviorOwnedStation(BlockEntity blockentity) : base(blockentity)
    {
    }

    /// <summary>
    /// Must run just before the placement, on the same thread. OnBlockPlaced matches the position
    /// and then clears both fields. The position is copied, so later changes to the caller's
    /// BlockPos don't move the match.
    /// </summary>
    public static void ExpectPlacement(BlockPos pos, IPlayer byPlayer)
    {
        _placingPos = pos?.Copy();
        _placingPlayer = byPlayer;
    }

    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        base.Initialize(api, properties);
        // Runs on both sides, so the client's inventory lock follows the synced Broken flag.
        ApplyBrokenState();
        if (api.Side != EnumAppSide.Server) return;
        // Owner proximity is polled once a second, on the server only, and only for blocks that
        // have a station type.
        if (StationType != null)
            Blockentity.RegisterGameTickListener(UpdateOwnerNearby, 1000);

        // A decorative station loaded without wear data is broken; the save is
        // deferred past initialization.
        if (_loadedWithoutData && DecoStations.IsDeco(Block))
        {
            BreakUntracked();
            // MarkDirty(true) also redraws the block, so the broken look shows.
            Blockentity.RegisterDelayedCallback(_ => Blockentity.MarkDirty(true), 0);
        }
    }

    public override void OnBlockPlaced(ItemStack byItemStack = null)
    {
        base.OnBlockPlaced(byItemStack);

        var creative = false;
        // The context only counts when it was set for this exact position, so a leftover context
        // from another placement can't give ownership to the wrong player.
        if (_placingPos != null && _placingPos.Equals(Pos) && _placingPlayer != null)
        {
            SetOwner(_placingPlayer);
            creative = _placingPlayer.WorldData.CurrentGameMode == EnumGameMode.Creative;
        }
        // Cleared in every case, so the context can't carry over into a later placement on this
        // thread.
        _placingPos = null;
        _placingPlayer = null;

        // Placed from a stack with durability: keep its remaining durability.
        if (byItemStack != null && byItemStack.Collectible.GetMaxDurability(byItemStack) > 1)
            _durability = byItemStack.Collectible.GetRemainingDurability(byItemStack);

        // Uncertified stacks get a reduced max durability.
        if (byItemStack != null)
            _durabilityMul = SchematicCatalog.IsUncertified(byItemStack)
                ? SchematicCatalog.Config.UncertifiedDurabilityMul
                : 1f;

        // Owner and durability are set on both sides; only the server runs the untracked check.
        if (Api.Side != EnumAppSide.Server) return;

        // Untracked decorative stations placed outside creative mode break.
        if (!creative && DecoStations.IsUntracked(byItemStack))
        {
            BreakUntracked();
            Blockentity.MarkDirty(true);
        }
    }

    private void BreakUntracked()
    {
        // Returns at once when the rules are off or the station is already broken, so it never
        // breaks or logs twice.
        if (!Active || Broken) return;
        _durability = 0f;
        Broken = true;
        ApplyBrokenState();
        Api.Logger.Notification(
            "[lhbalancesync] Decorative station {0} at {1} was made without wear tracking — broken",
            Block.Code, Pos);
    }

    public void MarkDrop(ItemStack stack)
    {
        // Only a station at full multiplier tags its dropped stack as certified, and only for
        // collectibles that the catalog says need certification.
        if (Certified && SchematicCatalog.NeedsCertification(stack.Collectible))
            stack.Attributes.SetBool(SchematicCatalog.CertifiedAttr, true);
    }

    // True when the player may work the station. Claims unowned stations, and refuses
    // non-owners while use is locked.
    public bool TryUse(IPlayer player)
    {
        // When the rules are off, there is no player, or the block is a part, use is always
        // allowed, with no claiming or tracking.
        if (!Active || player == null || IsPart) return true;
        // Creative players also skip claiming and last-user tracking.
        if (player.WorldData.CurrentGameMode == EnumGameMode.Creative) return true;

        if (string.IsNullOrEmpty(_ownerUid))
        {
            // Claiming happens only on the server. On the client an unclaimed station just falls
            // through and returns true.
            if (Api.Side == EnumAppSide.Server)
            {
                SetOwner(player);
                (player as IServerPlayer)?.SendMessage(GlobalConstants.GeneralChatGroup,
                    Lang.Get("lhbalancesync:station-claimed",
                        Block.GetPlacedBlockName(Api.World, Pos)),
                    EnumChatType.Notification);
            }
        }
        else if (!IsOwner(player.PlayerUID) && LockUse)
        {
            // ShowError only displays on the client; the server refuses without a message.
            ShowError(player, "lhbalancesync-station-notowner",
                Lang.Get("lhbalancesync:station-notowner", _ownerName));
            return false;
        }

        // Track who worked the station last.
        if (Api.Side == EnumAppSide.Server && _lastUserUid != player.PlayerUID)
        {
            // Written only when the user changes, so repeated use by one player doesn't dirty the
            // block. LastUserIsOwner reads this value.
            _lastUserUid = player.PlayerUID;
            Blockentity.MarkDirty();
        }
        return true;
    }

    // True when the station is broken and the player is refused, and tells them why.
    public bool DenyIfBroken(IPlayer player)
    {
        if (!Active || !Broken) return false;
        // The message names the repair kit when the block has one, and otherwise tells the player
        // to replace the station.
        ShowError(player, "lhbalancesync-station-broken",
            Repairable
                ? Lang.Get("lhbalancesync:station-broken-use",
                    Lang.Get("lhbalancesync:item-repairkit-" + RepairKit))
                : Lang.Get("lhbalancesync:station-broken-use-replace"));
        return true;
    }

    private void ShowError(IPlayer player, string code, string text)
        => (Api as ICoreClientAPI)?.TriggerIngameError(this, code, text);

    // Durability left after a player breaks the station. Owners and unclaimed stations
    // keep it as is; anyone else costs it CaptureDamage of its max durability.
    public float DurabilityAfterBreak(IPlayer byPlayer)
        => AfterBreak(Durability, byPlayer);

    public float PartDurabilityAfterBreak(string key, IPlayer byPlayer)
        => AfterBreak(PartDurability(key), byPlayer);

    /// <summary>
    /// Owners and unclaimed stations lose nothing. Example for anyone else: CaptureDamage 0.25 with
    /// MaxDurability 100 turns 60 into 35.
    /// </summary>
    private float AfterBreak(float durability, IPlayer byPlayer)
    {
        if (string.IsNullOrEmpty(_ownerUid)
            || byPlayer?.PlayerUID == _ownerUid) return durability;
        return durability
            - StationRules.Config.CaptureDamage * MaxDurability;
    }

    public void OnPartInstalled(string key, ItemStack stack)
    {
        if (Api.Side != EnumAppSide.Server) return;
        // A stack with tracked durability keeps its remaining value. A null or untracked stack
        // installs at full MaxDurability. Installing again under the same key overwrites the old
        // value.
        _partDurability[key] = stack?.Collectible.GetMaxDurability(stack) > 1
            ? stack.Collectible.GetRemainingDurability(stack)
            : MaxDurability;
        Blockentity.MarkDirty();
    }

    /// <summary>
    /// Never true for an unclaimed station, even when playerUid is also null or empty.
    /// </summary>
    public bool IsOwner(string playerUid)
        => !string.IsNullOrEmpty(_ownerUid) && _ownerUid == playerUid;

    public void Wear(bool automated, bool byOwner, float multiplier = 1f)
    {
        if (Api.Side != EnumAppSide.Server || !Active || Broken) return;
        // Station types without settings don't wear.
        var settings = StationRules.Settings(StationType);
        if (settings == null) return;
        var config = StationRules.Config;
        // Example: WearPerUse 2, NonOwnerWear 0.5 and AutomationWear 1 make an automated use by a
        // non-owner cost 2 × (1 + 0.5 + 1) = 5.
        var amount = settings.WearPerUse * multiplier
            * (1 + (byOwner ? 0f : config.NonOwnerWear)
                + (automated ? config.AutomationWear : 0f));
        WearBy(amount);
    }

    // Wears the station, its installed parts and its linked parts; the station breaks
    // once any of them is spent.
    public void WearBy(float amount)
    {
        if (Api.Side != EnumAppSide.Server || !Active || Broken) return;
        // Starts from Durability, not _durability, so an unset -1 wears down from full.
        _durability = Math.Max(0f, Durability - amount);
        foreach (var part in InstalledParts.ToList())
            _partDurability[part.Key] = Math.Max(0f, PartDurability(part.Key) - amount);
        // Each linked part wears through its own WearBy, which checks that part's own Active and
        // Broken state and can break it as well.
        foreach (var part in LinkedParts.ToList())
            part.WearBy(amount);

        // Checks the minimum, so one spent part breaks the whole station even when the station
        // itself has durability left.
        if (MachineDurability <= 0f)
        {
            Broken = true;
            ApplyBrokenState();
            Api.World.PlaySoundAt(new AssetLocation("sounds/effect/toolbreak"),
                Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5, null, true, 32);
        }
        // Redraws only when the station has just broken; ordinary wear saves without a redraw.
        Blockentity.MarkDirty(Broken);
    }

    // Restores durability whether the block is still in use or already broken.
    public void Repair(float amount)
    {
        if (Api.Side != EnumAppSide.Server) return;
        var wasBroken = Broken;

        // Each piece gets the same amount, capped at MaxDurability. Any repair clears Broken and
        // unlocks the input.
        _durability = Math.Min(MaxDurability, Durability + amount);
        foreach (var part in InstalledParts.ToList())
            _partDurability[part.Key] = Math.Min(MaxDurability, PartDurability(part.Key) + amount);
        foreach (var part in LinkedParts.ToList())
            part.Repair(amount);
        Broken = false;
        ApplyBrokenState();
        // Redraws only when there is a broken look to remove.
        Blockentity.MarkDirty(wasBroken);
    }

    /// <summary>
    /// A station that isn't a container has no inventory to lock.
    /// </summary>
    private void ApplyBrokenState()
    {
        // Nobody can put anything into a broken station; the items placed before the
        // breakage stay inside and can still be taken out.
        if (Blockentity is BlockEntityContainer container)
            container.Inventory.PutLocked = Broken;
    }

    private void SetOwner(IPlayer player)
    {
        _ownerUid = player.PlayerUID;
        // The name is stored too, so refusals and block info can show it without looking up the
        // player.
        _ownerName = player.PlayerName;
        Blockentity.MarkDirty();
    }

    private void UpdateOwnerNearby(float dt)
    {
        var nearby = IsOwnerNearby();
        // Saves only when the value changes, so the once-a-second poll doesn't dirty the block on
        // every check.
        if (nearby == OwnerNearby) return;
        OwnerNearby = nearby;
        Blockentity.MarkDirty();
    }

    private bool IsOwnerNearby()
    {
        if (string.IsNullOrEmpty(_ownerUid)) return false;
        // An owner who is offline, not yet playing, or without an entity counts as away.
        if (Api.World.PlayerByUid(_ownerUid) is not IServerPlayer
            {
                ConnectionState: EnumClientState.Playing
            } owner || owner.Entity is not { } entity) return false;

        var radius = StationRules.Config.OwnerRadius;
        // Compares squared distances from the block centre; a radius of 8 accepts up to 64.
        return entity.Pos.SquareDistanceTo(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5)
            <= radius * radius;
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetString("lhbalancesync:owner", _ownerUid);
        tree.SetString("lhbalancesync:ownerName", _ownerName);
        tree.SetString("lhbalancesync:lastUser", _lastUserUid);
        tree.SetFloat("lhbalancesync:durability", _durability);
        tree.SetFloat("lhbalancesync:durabilityMul", _durabilityMul);
        tree.SetBool("lhbalancesync:broken", Broken);
        tree.SetBool("lhbalancesync:ownerNearby", OwnerNearby);
        // The server's live rule values are written here so clients can fill _active, _lockUse and
        // _brokenPerishRate from them.
        tree.SetBool("lhbalancesync:active", Active);
        tree.SetBool("lhbalancesync:lockUse", LockUse);
        tree.SetFloat("lhbalancesync:brokenPerishRate", BrokenPerishRate);

        // Parts are saved in a nested tree, one float per part key.
        var parts = new TreeAttribute();
        foreach (var (key, value) in _partDurability)
            parts.SetFloat(key, value);
        tree["lhbalancesync:parts"] = parts;
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        // Checked before reading, so Initialize can tell data without a durability entry apart
        // from data saved with the unset value -1.
        _loadedWithoutData = !tree.HasAttribute("lhbalancesync:durability");
        _ownerUid = tree.GetString("lhbalancesync:owner");
        _ownerName = tree.GetString("lhbalancesync:ownerName");
        _lastUserUid = tree.GetString("lhbalancesync:lastUser");
        _durability = tree.GetFloat("lhbalancesync:durability", -1f);
        _durabilityMul = tree.GetFloat("lhbalancesync:durabilityMul", 1f);
        Broken = tree.GetBool("lhbalancesync:broken");
        OwnerNearby = tree.GetBool("lhbalancesync:ownerNearby");
        _active = tree.GetBool("lhbalancesync:active");
        _lockUse = tree.GetBool("lhbalancesync:lockUse");
        _brokenPerishRate = tree.GetFloat("lhbalancesync:brokenPerishRate", 1f);

        // Cleared first so parts missing from the new data don't stay behind; entries that aren't
        // floats are skipped.
        _partDurability.Clear();
        if (tree["lhbalancesync:parts"] is ITreeAttribute parts)
            foreach (var (key, attribute) in parts)
                if (attribute is FloatAttribute value)
                    _partDurability[key] = value.value;

        // Applied again after every load or sync, so the inventory lock always matches the Broken
        // value just read.
        ApplyBrokenState();
    }

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        // Normal meshing runs unless the station is active, broken, not a part, and not already
        // handled by BrokenLook. In that case the tinted default mesh is added and its result is
        // returned.
        if (!Active || !Broken || IsPart || BrokenLook.Handles(Blockentity)) return false;
        return BrokenLook.AddTintedDefaultMesh(Blockentity, mesher);
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        // Blocks that show the info themselves call AppendInfo directly.
        if (BlockStation?.InfoViaBlock != true) AppendInfo(forPlayer, dsc);
    }

    // Appends the station's state, owner, durability and wear notes to a block info text.
    public void AppendInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        // Nothing is shown while the rules are off.
        if (!Active) return;

        // A part shows only its own durability.
        if (IsPart)
        {
            dsc.AppendLine(Lang.Get("lhbalancesync:station-part-durability",
                (int)Math.Ceiling(Durability), MaxDurability));
            return;
        }

        if (Broken)
            dsc.AppendLine(Repairable
                ? Lang.Get("lhbalancesync:station-broken",
                    Lang.Get("lhbalancesync:item-repairkit-" + RepairKit))
                : Lang.Get("lhbalancesync:station-broken-replace"));

        dsc.AppendLine(string.IsNullOrEmpty(_ownerUid)
            ? Lang.Get("lhbalancesync:station-noowner")
            : Lang.Get("lhbalancesync:station-owner", _ownerName));

        // A broken station shows only the broken and owner lines.
        if (Broken) return;

        // Shows MachineDurability, the weakest piece, rounded up so a sliver of durability reads
        // as 1 rather than 0.
        dsc.AppendLine(Lang.Get("lhbalancesync:station-durability",
            (int)Math.Ceiling(MachineDurability), MaxDurability));
        // Any viewer who isn't the owner of a claimed station sees the non-owner wear note;
        // unclaimed stations show none.
        if (!string.IsNullOrEmpty(_ownerUid)
            && !IsOwner(forPlayer?.PlayerUID))
            dsc.AppendLine(Lang.Get("lhbalancesync:station-nonowner-wear"));

        // Machine-driven stations note when their owner is away.
        if ((Blockentity is BEHelveHammer
            || Blockentity.GetBehavior<BEBehaviorMPBase>()?.Network != null)
            && !OwnerNearby)
            dsc.AppendLine(Lang.Get("lhbalancesync:station-owner-away"));
    }
}
