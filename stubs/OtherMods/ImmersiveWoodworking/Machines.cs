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
        return Machine.WithParts(world, base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier),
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
        return Machine.WithParts(world, base.GetDrops(world, pos, byPlayer, dropQuantityMultiplier),
            ("chopperdrive", chopper?.hasDrive), ("chopperarm", chopper?.hasArm));
    }
}

// Slot 0 is the input (logs to saw), slot 1 the output.
public class BlockEntitySawmill : BlockEntityContainer
{
    public bool hasSash;
    public bool hasCrankshaft;
    public bool hasLevers;
    public bool hasCarriage;
    float progress;

    public BlockEntitySawmill()
    {
        Inventory = new InventoryGeneric(2, "sawmill", null);
    }

    public ItemSlot InputSlot => Inventory[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(IPlayer byPlayer) => Machine.Interact(this, byPlayer, TryAddPart);

    // A held sash, crankshaft, levers or carriage is fitted where none is yet; one item is used.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryAddPart(ItemSlot slot, IPlayer byPlayer)
    {
        switch (slot?.Itemstack?.Collectible?.Code?.Path)
        {
            case "sawmillsash" when !hasSash: hasSash = true; break;
            case "sawmillcrankshaft" when !hasCrankshaft: hasCrankshaft = true; break;
            case "sawmilllevers" when !hasLevers: hasLevers = true; break;
            case "sawmillcarriage" when !hasCarriage: hasCarriage = true; break;
            default: return false;
        }
        return Machine.Fitted(this, slot);
    }

    // Full speed once all four parts are in, none otherwise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float EffectiveSawSpeed() => hasSash && hasCrankshaft && hasLevers && hasCarriage ? 1f : 0f;

    // The server works the machine on a tick listener.
    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side == EnumAppSide.Server) RegisterGameTickListener(OnServerTick, 100);
    }

    void OnServerTick(float dt) => progress = Machine.Work(this, progress + EffectiveSawSpeed() * dt, CompletePass);

    // One cut: one item of the input goes to the output.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CompletePass() => Machine.Pass(this);
}

// Slot 0 is the input (logs to chop), slot 1 the output.
public class BlockEntityChopper : BlockEntityContainer
{
    public bool hasDrive;
    public bool hasArm;
    float progress;

    public BlockEntityChopper()
    {
        Inventory = new InventoryGeneric(2, "chopper", null);
    }

    public ItemSlot InputSlot => Inventory[0];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnInteract(IPlayer byPlayer) => Machine.Interact(this, byPlayer, TryAddPart);

    // A held drive or arm is fitted where none is yet; one item is used.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryAddPart(ItemSlot slot, IPlayer byPlayer)
    {
        switch (slot?.Itemstack?.Collectible?.Code?.Path)
        {
            case "chopperdrive" when !hasDrive: hasDrive = true; break;
            case "chopperarm" when !hasArm: hasArm = true; break;
            default: return false;
        }
        return Machine.Fitted(this, slot);
    }

    // Full speed once drive and arm are in, none otherwise.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float EffectiveChopSpeed() => hasDrive && hasArm ? 1f : 0f;

    // The server works the machine on a tick listener.
    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side == EnumAppSide.Server) RegisterGameTickListener(OnServerTick, 100);
    }

    void OnServerTick(float dt) => progress = Machine.Work(this, progress + EffectiveChopSpeed() * dt, CompletePass);

    // One swing: one item of the input goes to the output.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CompletePass() => Machine.Pass(this);
}

internal static class Machine
{
    // A held part is fitted; another held item goes into the input unless it is locked; an empty hand takes the output.
    public static bool Interact(BlockEntityContainer machine, IPlayer byPlayer, Func<ItemSlot, IPlayer, bool> tryAddPart)
    {
        ItemSlot hand = byPlayer?.InventoryManager?.ActiveHotbarSlot;
        if (hand == null) return false;
        ItemSlot input = machine.Inventory[0], output = machine.Inventory[1];
        if (hand.Empty)
        {
            if (output.Itemstack != null && byPlayer.InventoryManager.TryGiveItemstack(output.Itemstack)) output.Itemstack = null;
            return true;
        }
        if (tryAddPart(hand, byPlayer)) return true;
        if (machine.Inventory.PutLocked || input.Itemstack != null && input.Itemstack.Collectible != hand.Itemstack.Collectible) return false;
        ItemStack taken = hand.TakeOut(hand.StackSize);
        if (input.Itemstack == null) input.Itemstack = taken;
        else input.Itemstack.StackSize += taken.StackSize;
        hand.MarkDirty();
        input.MarkDirty();
        return true;
    }

    public static bool Fitted(BlockEntity machine, ItemSlot slot)
    {
        slot.TakeOut(1);
        slot.MarkDirty();
        machine.MarkDirty(true);
        return true;
    }

    // Each whole unit of progress is one pass while there is input; the rest carries over.
    public static float Work(BlockEntityContainer machine, float progress, Action completePass)
    {
        for (; progress >= 1f && !machine.Inventory[0].Empty; progress -= 1f) completePass();
        return machine.Inventory[0].Empty ? 0f : progress;
    }

    public static void Pass(BlockEntityContainer machine)
    {
        ItemSlot input = machine.Inventory[0], output = machine.Inventory[1];
        ItemStack piece = input.TakeOut(1);
        if (piece == null) return;
        if (output.Itemstack == null) output.Itemstack = piece;
        else output.Itemstack.StackSize += piece.StackSize;
        input.MarkDirty();
        output.MarkDirty();
        machine.MarkDirty();
    }

    // The block's drops and one item of each fitted part.
    public static ItemStack[] WithParts(IWorldAccessor world, ItemStack[] drops, params (string Code, bool? Fitted)[] parts) =>
        [.. drops ?? [], .. parts.Where(part => part.Fitted == true)
            .Select(part => world.GetItem(new AssetLocation("immersivewoodworking", part.Code))).Where(item => item != null).Select(item => new ItemStack(item))];
}
