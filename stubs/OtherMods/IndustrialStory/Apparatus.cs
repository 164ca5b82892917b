// Stand-in for the IndustrialStory mod: the chemistry apparatus, its recipes by device, the
// receiving flask that takes gas into its water, and the reaction vessel that reacts its inputs.
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;

namespace IndustrialStory;

public class GasInput
{
    public string Code;
    public int Quantity = 1;
}

public class ApparatusRecipe
{
    public GasInput gasInput;
    public JsonItemStack endInput;
    public JsonItemStack product;
    public JsonItemStack[] inputs = [];
    public string initiationType;
    public bool needsIgnition;
    public float minTemperature;
}

public class VesselInitiationState
{
    public bool Ignited;
    public float Temperature;

    public VesselInitiationState(bool ignited, float temperature)
    {
        Ignited = ignited;
        Temperature = temperature;
    }
}

public class VesselRecipeMatch
{
    public ApparatusRecipe Recipe { get; set; }
}

// Recipes by device code ("receivingflask", "reactionvessel").
public class ApparatusRecipeSystem : ModSystem
{
    public static Dictionary<string, List<ApparatusRecipe>> recipesByDevice = new();

    private static List<ApparatusRecipe> Recipes(string device) => recipesByDevice.GetValueOrDefault(device) ?? [];

    public static bool Holds(ItemSlot slot, JsonItemStack input) =>
        slot?.Itemstack?.Collectible?.Code == input.Code && slot.StackSize >= input.StackSize;

    // The first flask recipe for that gas whose end input, if it has one, is the stack's collectible.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ApparatusRecipe MatchFlaskRecipe(string gasCode, ItemStack endInputStack) =>
        Recipes("receivingflask").FirstOrDefault(recipe => recipe.gasInput?.Code == gasCode &&
            (recipe.endInput?.ResolvedItemstack == null || recipe.endInput.ResolvedItemstack.Collectible == endInputStack?.Collectible));

    // The first vessel recipe whose inputs the slots hold and whose ignition and heat the state meets.
    public static VesselRecipeMatch MatchVesselRecipe(ItemSlot[] slots, VesselInitiationState state)
    {
        ApparatusRecipe recipe = Recipes("reactionvessel").FirstOrDefault(recipe =>
            (state.Ignited || !recipe.needsIgnition) && state.Temperature >= recipe.minTemperature &&
            recipe.inputs.All(input => slots.Any(slot => Holds(slot, input))));
        return recipe == null ? null : new VesselRecipeMatch { Recipe = recipe };
    }
}

public class ApparatusReceivingFlaskEntity : BlockEntity
{
    public InventoryGeneric inventory = new(2, "receivingflask-0", null);

    public ItemSlot WaterSlot => inventory[0];
    public ItemSlot ProductSlot => inventory[1];

    // Takes in as many whole gas portions as the gas and the water allow; each uses up the recipe's
    // water and adds its product.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryAbsorbGas(string gasCode, int gasUnits)
    {
        ApparatusRecipe recipe = Api?.ModLoader.GetModSystem<ApparatusRecipeSystem>()?.MatchFlaskRecipe(gasCode, WaterSlot.Itemstack);
        ItemStack product = recipe?.product?.ResolvedItemstack;
        if (product == null) return false;
        int water = recipe.endInput?.StackSize ?? 0;
        int portions = Math.Min(gasUnits / recipe.gasInput.Quantity, water > 0 ? WaterSlot.StackSize / water : int.MaxValue);
        if (portions <= 0) return false;
        if (water > 0) WaterSlot.TakeOut(portions * water);
        if (ProductSlot.Empty) ProductSlot.Itemstack = new ItemStack(product.Collectible, 0);
        ProductSlot.Itemstack.StackSize += portions * product.StackSize;
        MarkDirty(true);
        return true;
    }
}

// Slots 0 to 2 hold the inputs, slot 3 the output. An "instantaneous" recipe reacts at once, as
// many batches as the inputs allow; any other starts a reaction over time.
public class ApparatusReactionVesselEntity : BlockEntity
{
    public InventoryGeneric inventory = new(4, "reactionvessel-0", null);
    public bool isIgnited;
    public bool isReacting;

    public float HeatTemperature { get; set; } = 20f;

    private ItemSlot[] InputSlots => [inventory[0], inventory[1], inventory[2]];

    // Moves one item from the slot into the input slot holding the same or into an empty one.
    public bool TryPutFrom(ItemSlot from)
    {
        if (from?.Itemstack == null) return false;
        ItemSlot slot = InputSlots.FirstOrDefault(slot => slot.Itemstack?.Collectible == from.Itemstack.Collectible) ?? InputSlots.FirstOrDefault(slot => slot.Empty);
        if (slot == null) return false;
        ItemStack one = from.TakeOut(1);
        if (slot.Empty) slot.Itemstack = one;
        else slot.Itemstack.StackSize++;
        from.MarkDirty();
        slot.MarkDirty();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryStartReaction()
    {
        if (isReacting) return false;
        ApparatusRecipe recipe = ApparatusRecipeSystem.MatchVesselRecipe(InputSlots, new VesselInitiationState(isIgnited, HeatTemperature))?.Recipe;
        if (recipe == null) return false;
        if (recipe.initiationType != "instantaneous") return isReacting = true;
        int batches = ComputeInstantaneousBatches(recipe);
        if (batches <= 0) return false;
        foreach (JsonItemStack input in recipe.inputs)
        {
            InputSlots.First(slot => ApparatusRecipeSystem.Holds(slot, input)).TakeOut(input.StackSize * batches);
        }
        ItemStack product = recipe.product.ResolvedItemstack.Clone();
        product.StackSize *= batches;
        EmitToOutput(ref product);
        MarkDirty(true);
        return true;
    }

    // How many times over the input slots hold every input of the recipe.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int ComputeInstantaneousBatches(ApparatusRecipe recipe) => recipe.inputs.Length == 0 ? 0 : recipe.inputs.Min(input =>
        InputSlots.Where(slot => ApparatusRecipeSystem.Holds(slot, input)).Select(slot => slot.StackSize / input.StackSize).DefaultIfEmpty(0).Max());

    // Puts the stack into the output slot, onto a stack of the same collectible; stack keeps what did not fit.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EmitToOutput(ref ItemStack stack)
    {
        ItemSlot output = inventory[3];
        if (stack == null) return;
        if (output.Empty) output.Itemstack = stack;
        else if (output.Itemstack.Collectible == stack.Collectible) output.Itemstack.StackSize += stack.StackSize;
        else return;
        stack = null;
        output.MarkDirty();
    }

    public override void GetBlockInfo(IPlayer forPlayer, StringBuilder dsc)
    {
        base.GetBlockInfo(forPlayer, dsc);
        dsc.AppendLine($"{HeatTemperature:0} °C" + (isReacting ? ", reacting" : ""));
    }
}

public class ApparatusReactionVessel : Block
{
    // A click puts one of the held items into the vessel.
    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        var vessel = world.BlockAccessor.GetBlockEntity(blockSel.Position) as ApparatusReactionVesselEntity;
        return vessel?.TryPutFrom(byPlayer?.InventoryManager?.ActiveHotbarSlot) ?? false;
    }
}
