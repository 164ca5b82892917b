// Stand-in for the game's Vintagestory.GameContent.Mechanics types: machines (helve hammer, pulverizer).
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent.Mechanics;

public class BlockHelveHammer : Block
{
    // A hammer head held in hand goes into an empty helve hammer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BEHelveHammer hammer) return false;
        ItemSlot slot = byPlayer?.InventoryManager?.ActiveHotbarSlot;
        if (hammer.HammerStack == null && slot?.Itemstack?.Collectible?.Code?.Path.StartsWith("helvehammer") == true)
        {
            hammer.HammerStack = slot.TakeOut(1);
            slot.MarkDirty();
            hammer.MarkDirty(true);
        }
        return true;
    }
}

public class BEHelveHammer : BlockEntity
{
    public ItemStack hammerStack;
    public BEBehaviorMPToggle mptoggle;

    public ItemStack HammerStack
    {
        get => hammerStack;
        set => hammerStack = value;
    }

    // The hammer's lift follows the toggle's turning angle.
    public float Angle
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => mptoggle?.AngleRad ?? 0f;
    }

    // With a head fitted, the hammer strikes the anvil next to it (the first found one to three blocks away on the same level).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void onEvery25ms(float dt)
    {
        if (hammerStack == null || Api?.World == null || Pos == null) return;
        for (int distance = 1; distance <= 3; distance++)
        {
            foreach (var (dx, dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            {
                if (Api.World.BlockAccessor.GetBlockEntity(new BlockPos(Pos.X + dx * distance, Pos.Y, Pos.Z + dz * distance)) is BlockEntityAnvil anvil)
                {
                    anvil.OnHelveHammerHit();
                    return;
                }
            }
        }
    }

    // The head drops where the hammer stood.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnBlockBroken(IPlayer byPlayer = null)
    {
        if (hammerStack != null && Api?.World != null && Api.Side == EnumAppSide.Server)
        {
            Api.World.SpawnItemEntity(hammerStack, Pos.ToVec3d().Add(0.5, 0.5, 0.5));
        }
        hammerStack = null;
    }
}

public class BlockPulverizer : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
        world.BlockAccessor.GetBlockEntity(blockSel.Position) is BEPulverizer pulverizer && pulverizer.OnInteract(byPlayer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        ItemStack[] drops = base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier);
        // The fitted parts drop with the frame.
        List<AssetLocation> parts = (world.BlockAccessor.GetBlockEntity(pos) as BEPulverizer)?.PartCodes ?? [];
        return [.. drops ?? [], .. parts.Select(code => world.GetItem(code)).Where(item => item != null).Select(item => new ItemStack(item))];
    }
}

// Slots 0 and 1 are under the left and right pounders, slot 2 takes the crushed output.
public class BEPulverizer : BlockEntityContainer
{
    public const int CapTier = 5;

    public bool hasAxle;
    public bool hasLPounder;
    public bool hasRPounder;
    public List<AssetLocation> PartCodes = new List<AssetLocation>();

    public BEPulverizer()
    {
        Inventory = new InventoryGeneric(3, "pulverizer", null, null);
    }

    // A held part is fitted; any other held item goes under a pounder; an empty hand takes the output.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(IPlayer byPlayer)
    {
        ItemSlot hand = byPlayer?.InventoryManager?.ActiveHotbarSlot;
        if (hand == null) return false;
        if (hand.Empty)
        {
            ItemSlot output = Inventory[2];
            if (output.Itemstack != null && byPlayer.InventoryManager.TryGiveItemstack(output.Itemstack))
            {
                output.Itemstack = null;
                output.MarkDirty();
            }
            return true;
        }
        if (TryAddPart(hand, byPlayer)) return true;
        ItemSlot target = Inventory[0].Empty ? Inventory[0] : Inventory[1].Empty ? Inventory[1] : null;
        if (target == null) return false;
        target.Itemstack = hand.TakeOut(1);
        hand.MarkDirty();
        target.MarkDirty();
        MarkDirty(true);
        return true;
    }

    // While the network turns, each pounder crushes what lies under it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnServerTick(float dt)
    {
        MechanicalNetwork network = GetBehavior<BEBehaviorMPPulverizer>()?.Network;
        if (network == null || network.Speed <= 0f) return;
        if (hasLPounder) Crush(0, CapTier);
        if (hasRPounder) Crush(1, CapTier);
    }

    // One item of the slot turns into its crushed stack in the output, if the pounder is hard enough.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Crush(int slot, int capTier)
    {
        ItemStack stack = Inventory[slot]?.Itemstack;
        CrushingProperties props = stack?.Collectible?.GetCrushingProperties(Api?.World, stack);
        if (props == null || props.HardnessTier > capTier) return;
        ItemStack crushed = props.CrushedStack?.ResolvedItemstack;
        ItemSlot output = Inventory[2];
        if (crushed != null)
        {
            if (output.Itemstack == null)
            {
                output.Itemstack = crushed.Clone();
            }
            else if (output.Itemstack.Collectible == crushed.Collectible)
            {
                output.Itemstack.StackSize += crushed.StackSize;
            }
            else
            {
                return;
            }
            output.MarkDirty();
        }
        Inventory[slot].TakeOut(1);
        Inventory[slot].MarkDirty();
        MarkDirty();
    }

    // A toggle in hand fits the axle, a pounder the left then the right pounder; one item is used.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryAddPart(ItemSlot slot, IPlayer toPlayer)
    {
        string path = slot?.Itemstack?.Collectible?.Code?.Path;
        if (path == null) return false;
        if (path.StartsWith("pulverizertoggle") && !hasAxle)
        {
            hasAxle = true;
        }
        else if (path.StartsWith("pounder") && !hasLPounder)
        {
            hasLPounder = true;
        }
        else if (path.StartsWith("pounder") && !hasRPounder)
        {
            hasRPounder = true;
        }
        else
        {
            return false;
        }
        PartCodes.Add(slot.Itemstack.Collectible.Code);
        slot.TakeOut(1);
        slot.MarkDirty();
        MarkDirty(true);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        return base.OnTesselation(mesher, tessThreadTesselator);
    }
}
