// Stand-in for the game's Vintagestory.GameContent types: crafting stations (anvil, barrel, bellows, fruit press, quern, firepit) and metals.
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace Vintagestory.GameContent;

public class BlockAnvil : Block
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        return true;
    }
}

public class BlockEntityAnvil : BlockEntity
{
    public ItemStack WorkItemStack { get; set; }

    // A hit lands on the work item, and the anvil checks whether the work is done.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnUseOver(IPlayer byPlayer, Vec3i voxelPos, BlockSelection blockSel)
    {
        // The hit changes no voxel here, unlike the game, where it reshapes the work item before
        // the finish check.
        CheckIfFinished(byPlayer);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnHelveHammerHit()
    {
        CheckIfFinished(null);
    }

    // The stand-in's work item is done once it is checked: it leaves the anvil.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckIfFinished(IPlayer byPlayer)
    {
        // Any work item present is dropped with no recipe check and no output, where the game
        // compares the worked voxels with the recipe and only a match yields the finished item.
        if (WorkItemStack == null) return;
        WorkItemStack = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        return base.OnTesselation(mesher, tessThreadTesselator);
    }
}

public class BlockBarrel : BlockLiquidContainerBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        return true;
    }
}

public class BlockEntityBarrel : BlockEntityContainer
{
    // Slot 0 holds the solid input, slot 1 the liquid.
    public BlockEntityBarrel()
    {
        Inventory = new InventoryGeneric(2, "barrel", null, null);
    }

    public bool Sealed;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReceivedClientPacket(IPlayer player, int packetid, byte[] data)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool GetCanSeal()
    {
        return !Sealed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SealBarrel()
    {
        Sealed = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        return base.OnTesselation(mesher, tessThreadTesselator);
    }
}

public class BarrelRecipeIngredient : JsonItemStack
{
}

public class BarrelOutputStack : JsonItemStack
{
}

public class BarrelRecipe
{
    public string Code;
    public bool Enabled = true;
    public BarrelRecipeIngredient[] Ingredients = new BarrelRecipeIngredient[0];
    public BarrelOutputStack Output;

    // Each ingredient is taken from the first slot holding enough of it; the output then goes into the first slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryCraftNow(ICoreAPI api, double nowSealedHours, ItemSlot[] inputSlots)
    {
        // nowSealedHours is ignored, so a sealed barrel crafts at once, where the game's barrel
        // recipes first wait for their seal time.
        if (inputSlots == null || inputSlots.Length == 0 || Output?.ResolvedItemstack == null) return false;
        var takes = new List<(ItemSlot Slot, int Quantity)>();
        foreach (var ingredient in Ingredients)
        {
            var slot = inputSlots.FirstOrDefault(candidate => candidate?.Itemstack?.Collectible?.Code != null
                && ingredient.Code != null
                && WildcardUtil.Match(ingredient.Code, candidate.Itemstack.Collectible.Code)
                && candidate.Itemstack.StackSize >= ingredient.StackSize);
            if (slot == null) return false;
            takes.Add((slot, ingredient.StackSize));
        }
        foreach (var (slot, quantity) in takes)
        {
            slot.TakeOut(quantity);
            slot.MarkDirty();
        }
        inputSlots[0].Itemstack = Output.ResolvedItemstack.Clone();
        inputSlots[0].MarkDirty();
        return true;
    }
}

public class BlockEntityBellows : BlockEntity
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(IPlayer byPlayer)
    {
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        return base.OnTesselation(mesher, tessThreadTesselator);
    }
}

public enum EnumFruitPressSection
{
    Ground,
    MashContainer,
    Screw
}

public class BlockEntityFruitPress : BlockEntityContainer
{
    public BlockEntityFruitPress()
    {
        Inventory = new InventoryGeneric(1, "fruitpress", null, null);
    }

    public bool CanUnscrew { get; set; }
    public ItemSlot MashSlot => Inventory[0];
    public double juiceableLitresLeft { get; set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OnBlockInteractStart(IPlayer byPlayer, BlockSelection blockSel, EnumFruitPressSection section, bool firstEvent)
    {
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnReceivedClientPacket(IPlayer fromPlayer, int packetid, byte[] data)
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        return base.OnTesselation(mesher, tessThreadTesselator);
    }
}

public class BlockQuern : Block
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        return true;
    }
}

public class BlockEntityQuern : BlockEntityContainer
{
    // Slot 0 is the input, slot 1 the ground output.
    public BlockEntityQuern()
    {
        Inventory = new InventoryGeneric(2, "quern", null, null);
    }

    public int quantityPlayersGrinding;
    public Dictionary<string, long> playersGrinding = new Dictionary<string, long>();

    public ItemSlot InputSlot => Inventory[0];
    public ItemSlot OutputSlot => Inventory[1];

    // Grinds while someone turns the stone.
    public float GrindSpeed
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => quantityPlayersGrinding > 0 ? 1f : 0f;
    }

    // Takes one item from the input and adds its ground stack to the output.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void grindInput()
    {
        ItemStack input = InputSlot.Itemstack;
        if (input == null) return;
        ItemStack ground = input.Collectible?.GrindingProps?.GroundStack?.ResolvedItemstack;
        if (ground != null)
        {
            if (OutputSlot.Itemstack == null)
            {
                OutputSlot.Itemstack = ground.Clone();
            }
            else if (OutputSlot.Itemstack.Collectible == ground.Collectible)
            {
                OutputSlot.Itemstack.StackSize += ground.StackSize;
            }
            else
            {
                return;
            }
            OutputSlot.MarkDirty();
        }
        InputSlot.TakeOut(1);
        InputSlot.MarkDirty();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessThreadTesselator)
    {
        return base.OnTesselation(mesher, tessThreadTesselator);
    }
}

public class BlockEntityFirepit : BlockEntity
{
    public bool IsBurning;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void igniteFuel()
    {
        IsBurning = true;
    }
}

public class MetalPropertyVariant
{
    public string Code;
    public int Tier;
}

public class SurvivalCoreSystem : ModSystem
{
    public Dictionary<string, MetalPropertyVariant> metalsByCode = new Dictionary<string, MetalPropertyVariant>();
}
