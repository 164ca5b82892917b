// Stand-in for the ImmersiveWoodworking mod: the sawmill and the chopper. Each is fitted with its parts
// from the player's hand (one flag per part), works at full speed once complete, takes one item of its
// input per pass into its output, and drops its fitted parts with the block.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace ImmersiveWoodworking;

public class BlockSawmill : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
        world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntitySawmill mill && mill.OnInteract(byPlayer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        var mill = world.BlockAccessor.GetBlockEntity(pos) as BlockEntitySawmill;
        return WoodworkingMachine.WithParts(world, base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier),
            ("sawmillsash", mill?.hasSash), ("sawmillcrankshaft", mill?.hasCrankshaft), ("sawmilllevers", mill?.hasLevers), ("sawmillcarriage", mill?.hasCarriage));
    }
}

public class BlockChopper : Block
{
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel) =>
        world.BlockAccessor.GetBlockEntity(blockSel.Position) is BlockEntityChopper chopper && chopper.OnInteract(byPlayer);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        var chopper = world.BlockAccessor.GetBlockEntity(pos) as BlockEntityChopper;
        return WoodworkingMachine.WithParts(world, base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier),
            ("chopperdrive", chopper?.hasDrive), ("chopperarm", chopper?.hasArm));
    }
}

public class BlockEntitySawmill : WoodworkingMachine
{
    public bool hasSash;
    public bool hasCrankshaft;
    public bool hasLevers;
    public bool hasCarriage;

    public BlockEntitySawmill() : base("sawmill")
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(IPlayer byPlayer) => Interact(byPlayer);

    // A held sash, crankshaft, levers or carriage is fitted where none is yet; one item is used.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryAddPart(ItemSlot slot, IPlayer byPlayer)
    {
        switch (slot?.Itemstack?.Collectible?.Code?.Path)
        {
            case "sawmillsash" when !hasSash: hasSash = true; break;
            case "sawmillcrankshaft" when !hasCrankshaft: hasCrankshaft = true; break;
            case "sawmilllevers" when !hasLevers: hasLevers = true; break;
            case "sawmillcarriage" when !hasCarriage: hasCarriage = true; break;
            default: return false;
        }
        return Fitted(slot);
    }

    // Full speed once all four parts are in, none otherwise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float EffectiveSawSpeed() => hasSash && hasCrankshaft && hasLevers && hasCarriage ? 1f : 0f;

    protected override float Speed() => EffectiveSawSpeed();

    // One cut: one item of the input goes to the output.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CompletePass() => Pass();
}

public class BlockEntityChopper : WoodworkingMachine
{
    public bool hasDrive;
    public bool hasArm;

    public BlockEntityChopper() : base("chopper")
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(IPlayer byPlayer) => Interact(byPlayer);

    // A held drive or arm is fitted where none is yet; one item is used.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool TryAddPart(ItemSlot slot, IPlayer byPlayer)
    {
        switch (slot?.Itemstack?.Collectible?.Code?.Path)
        {
            case "chopperdrive" when !hasDrive: hasDrive = true; break;
            case "chopperarm" when !hasArm: hasArm = true; break;
            default: return false;
        }
        return Fitted(slot);
    }

    // Full speed once drive and arm are in, none otherwise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float EffectiveChopSpeed() => hasDrive && hasArm ? 1f : 0f;

    protected override float Speed() => EffectiveChopSpeed();

    // One swing: one item of the input goes to the output.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void CompletePass() => Pass();
}

// Slot 0 is the input (logs), slot 1 the output. The server works the machine on a tick listener.
public abstract class WoodworkingMachine : BlockEntityContainer
{
    float progress;

    protected WoodworkingMachine(string name)
    {
        Inventory = new InventoryGeneric(2, name, null);
    }

    public ItemSlot InputSlot => Inventory[0];

    public abstract bool TryAddPart(ItemSlot slot, IPlayer byPlayer);

    protected abstract float Speed();

    public abstract void CompletePass();

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side == EnumAppSide.Server) RegisterGameTickListener(OnServerTick, 100);
    }

    // Each whole unit of progress is one pass while there is input; the rest carries over.
    void OnServerTick(float dt)
    {
        for (progress += Speed() * dt; progress >= 1f && !InputSlot.Empty; progress -= 1f) CompletePass();
        if (InputSlot.Empty) progress = 0f;
    }

    // A held part is fitted; another held item goes into the input unless it is locked; an empty hand takes the output.
    protected bool Interact(IPlayer byPlayer)
    {
        ItemSlot hand = byPlayer?.InventoryManager?.ActiveHotbarSlot;
        if (hand == null) return false;
        ItemSlot input = Inventory[0], output = Inventory[1];
        if (hand.Empty)
        {
            if (output.Itemstack != null && byPlayer.InventoryManager.TryGiveItemstack(output.Itemstack)) output.Itemstack = null;
            return true;
        }
        if (TryAddPart(hand, byPlayer)) return true;
        if (Inventory.PutLocked || input.Itemstack != null && input.Itemstack.Collectible != hand.Itemstack.Collectible) return false;
        ItemStack taken = hand.TakeOut(hand.StackSize);
        if (input.Itemstack == null) input.Itemstack = taken;
        else input.Itemstack.StackSize += taken.StackSize;
        hand.MarkDirty();
        input.MarkDirty();
        return true;
    }

    protected bool Fitted(ItemSlot slot)
    {
        slot.TakeOut(1);
        slot.MarkDirty();
        MarkDirty(true);
        return true;
    }

    protected void Pass()
    {
        ItemSlot input = Inventory[0], output = Inventory[1];
        ItemStack piece = input.TakeOut(1);
        if (piece == null) return;
        if (output.Itemstack == null) output.Itemstack = piece;
        else output.Itemstack.StackSize += piece.StackSize;
        input.MarkDirty();
        output.MarkDirty();
        MarkDirty();
    }

    // The block's drops and one item of each fitted part.
    public static ItemStack[] WithParts(IWorldAccessor world, ItemStack[] drops, params (string Code, bool? Fitted)[] parts) =>
        [.. drops ?? [], .. parts.Where(part => part.Fitted == true)
            .Select(part => world.GetItem(new AssetLocation("immersivewoodworking", part.Code))).Where(item => item != null).Select(item => new ItemStack(item))];
}
