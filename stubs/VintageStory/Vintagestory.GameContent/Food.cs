// Stand-in for the game's Vintagestory.GameContent types: hunger, healing items, meals, containers, liquid containers and cooking/barrel recipe registry.
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace Vintagestory.GameContent;

public class EntityBehaviorHunger : EntityBehavior
{
    public EntityBehaviorHunger(Entity entity) : base(entity)
    {
    }

    public float Saturation { get; set; }
    public float MaxSaturation { get; set; } = 1500f;
    public float FruitLevel { get; set; }
    public float VegetableLevel { get; set; }
    public float ProteinLevel { get; set; }
    public float GrainLevel { get; set; }
    public float DairyLevel { get; set; }

    public override string PropertyName() => "hunger";

    // Saturation rises up to the maximum, and the food's category level by the gain times the multiplier.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEntityReceiveSaturation(float saturation, EnumFoodCategory foodCat = EnumFoodCategory.Unknown, float saturationLossDelay = 10f, float nutritionGainMultiplier = 1f)
    {
        // The saturationLossDelay argument is ignored here, whereas in the game it delays the loss
        // of saturation and of the fed category's level.
        float gained = Math.Min(saturation, Math.Max(0f, MaxSaturation - Saturation));
        Saturation += gained;
        float diet = gained * nutritionGainMultiplier;
        switch (foodCat)
        {
            case EnumFoodCategory.Fruit: FruitLevel = Math.Min(MaxSaturation, FruitLevel + diet); break;
            case EnumFoodCategory.Vegetable: VegetableLevel = Math.Min(MaxSaturation, VegetableLevel + diet); break;
            case EnumFoodCategory.Protein: ProteinLevel = Math.Min(MaxSaturation, ProteinLevel + diet); break;
            case EnumFoodCategory.Grain: GrainLevel = Math.Min(MaxSaturation, GrainLevel + diet); break;
            case EnumFoodCategory.Dairy: DairyLevel = Math.Min(MaxSaturation, DairyLevel + diet); break;
        }
    }
}

public class CollectibleBehaviorHealingItem : CollectibleBehavior
{
    public float Health;
    public JsonObject properties;

    public CollectibleBehaviorHealingItem(CollectibleObject collObj) : base(collObj)
    {
    }

    public override void Initialize(JsonObject properties)
    {
        this.properties = properties;
    }

    // The heal amount comes from the behaviour's "health" property.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnLoaded(ICoreAPI api)
    {
        if (properties != null) Health = properties["health"].AsFloat(Health);
    }
}

public interface IBlockMealContainer
{
    ItemStack[] GetNonEmptyContents(IWorldAccessor world, ItemStack itemstack);
}

// A container stack keeps its contents in the "contents" tree, one stack per slot index.
public class BlockContainer : Block
{
    public virtual ItemStack[] GetContents(IWorldAccessor world, ItemStack itemstack)
    {
        ITreeAttribute tree = itemstack?.Attributes?.GetTreeAttribute("contents");
        if (tree == null) return new ItemStack[0];
        var stacks = new List<ItemStack>();
        // Reading stops at the first index with no stack, so stacks stored after a gap left by
        // SetContents are not returned; the game's container reads every stored index.
        for (int i = 0; tree.HasAttribute(i.ToString()); i++)
        {
            stacks.Add(tree.GetItemstack(i.ToString()));
        }
        return stacks.ToArray();
    }

    public virtual ItemStack[] GetNonEmptyContents(IWorldAccessor world, ItemStack itemstack)
    {
        return GetContents(world, itemstack).Where(stack => stack != null).ToArray();
    }

    public virtual void SetContents(ItemStack containerStack, ItemStack[] stacks)
    {
        var tree = new TreeAttribute();
        for (int i = 0; i < (stacks?.Length ?? 0); i++)
        {
            if (stacks[i] != null) tree.SetItemstack(i.ToString(), stacks[i]);
        }
        containerStack.Attributes["contents"] = tree;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }
}

public class BlockMeal : BlockContainer, IBlockMealContainer
{
    // Eats the remaining servings: their satiety goes to the eater's hunger, their health heals; returns the servings left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public float Consume(IWorldAccessor world, IPlayer eatingPlayer, ItemSlot inSlot, ItemStack[] contentStacks, float remainingServings, bool mulwithStackSize)
    {
        EntityPlayer eater = eatingPlayer?.Entity;
        if (eater == null || remainingServings <= 0f) return remainingServings;
        float[] mul = GetNutritionHealthMul(null, inSlot, eater);
        FoodNutritionProperties[] props = GetContentNutritionProperties(world, inSlot, contentStacks, eater, mulwithStackSize, mul[0], mul[1]);
        EntityBehaviorHunger hunger = eater.GetBehavior<EntityBehaviorHunger>();
        float health = 0f;
        foreach (FoodNutritionProperties nutrition in props)
        {
            if (nutrition == null) continue;
            hunger?.OnEntityReceiveSaturation(nutrition.Satiety * remainingServings, nutrition.FoodCategory, 10f, 1f);
            health += nutrition.Health * remainingServings;
        }
        if (health > 0f) eater.ReceiveDamage(new DamageSource { Type = EnumDamageType.Heal }, health);
        // Every remaining serving is eaten at once and 0 is returned, whereas the game's meal eats
        // only as many servings as the eater's hunger has room for and returns the rest.
        return 0f;
    }

    // Finishing a meal eats its "quantityServings"; the bowl is used up once none is left.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool tryFinishEatMeal(float secondsUsed, ItemSlot slot, EntityAgent byEntity, bool handleAllServingsConsumed)
    {
        ItemStack stack = slot?.Itemstack;
        if (stack == null || byEntity == null || secondsUsed < 0.95f) return false;
        float servings = stack.Attributes.GetFloat("quantityServings", 1f);
        float left = Consume(byEntity.World, (byEntity as EntityPlayer)?.Player, slot, GetNonEmptyContents(byEntity.World, stack), servings, true);
        stack.Attributes.SetFloat("quantityServings", left);
        if (left <= 0f && handleAllServingsConsumed)
        {
            slot.TakeOut(1);
        }
        slot.MarkDirty();
        return true;
    }

    /// <summary>
    /// Fixed at full nutrition and full health here, whereas the game's meal lowers both
    /// multipliers as the food spoils.
    /// </summary>
    public virtual float[] GetNutritionHealthMul(BlockPos pos, ItemSlot slot, EntityAgent forEntity)
    {
        return new float[] { 1f, 1f };
    }

    // Each content stack's nutrition, scaled by the multipliers (and by its stack size when asked).
    public static FoodNutritionProperties[] GetContentNutritionProperties(IWorldAccessor world, ItemSlot inSlot, ItemStack[] contentStacks, EntityAgent forEntity, bool mulWithStacksize = false, float nutritionMul = 1f, float healthMul = 1f)
    {
        var result = new List<FoodNutritionProperties>();
        foreach (ItemStack stack in contentStacks ?? new ItemStack[0])
        {
            FoodNutritionProperties props = stack?.Collectible?.GetNutritionProperties(world, stack, forEntity);
            if (props == null) continue;
            float quantity = mulWithStacksize ? stack.StackSize : 1f;
            result.Add(new FoodNutritionProperties
            {
                FoodCategory = props.FoodCategory,
                Satiety = props.Satiety * nutritionMul * quantity,
                Health = props.Health * healthMul * quantity,
            });
        }
        return result.ToArray();
    }

    /// <summary>
    /// Adds no text of its own here, whereas the game's meal block also lists its servings,
    /// contents and nutrition.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }
}

public class BlockPie : BlockMeal
{
    /// <summary>
    /// Adds no text of its own here, whereas the game's pie adds its own description of its
    /// contents and servings.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }
}

public class BlockCookedContainerBase : BlockContainer
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }
}

public class BlockCookedContainer : BlockCookedContainerBase, IBlockMealContainer
{
    /// <summary>
    /// Adds no text of its own here, whereas the game's cooked container also names its servings
    /// and the meal inside.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }
}

public class CookingRecipeStack : JsonItemStack
{
}

public class CookingRecipeIngredient
{
    public string Code;
    public int MinQuantity;
    public int MaxQuantity;
    public CookingRecipeStack[] ValidStacks = new CookingRecipeStack[0];
}

public class CookingRecipe
{
    public string Code;
    public bool Enabled = true;
    public bool IsFood;
    public CookingRecipeIngredient[] Ingredients = new CookingRecipeIngredient[0];
    public CookingRecipeStack CooksInto;

    // Every given stack must fill one ingredient, each ingredient between its minimum and maximum count;
    // the servings are the first stack's size.
    public bool Matches(ItemStack[] inputStacks, ref int quantityServings)
    {
        List<ItemStack> stacks = (inputStacks ?? new ItemStack[0]).Where(stack => stack?.Collectible?.Code != null).ToList();
        if (stacks.Count == 0) return false;
        bool[] used = new bool[stacks.Count];
        foreach (CookingRecipeIngredient ingredient in Ingredients)
        {
            int count = 0;
            for (int i = 0; i < stacks.Count && count < ingredient.MaxQuantity; i++)
            {
                if (used[i] || !ingredient.ValidStacks.Any(valid => valid?.Code != null && WildcardUtil.Match(valid.Code, stacks[i].Collectible.Code))) continue;
                used[i] = true;
                count++;
            }
            if (count < ingredient.MinQuantity) return false;
        }
        if (used.Any(u => !u)) return false;
        quantityServings = stacks[0].StackSize;
        return true;
    }
}

public class BlockCookingContainer : Block
{
    // The first registered recipe that the stacks match.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public CookingRecipe GetMatchingCookingRecipe(IWorldAccessor world, ItemStack[] stacks, out int quantityServings)
    {
        quantityServings = 0;
        foreach (CookingRecipe recipe in world?.Api?.GetCookingRecipes() ?? new List<CookingRecipe>())
        {
            int quantity = 0;
            if (recipe.Matches(stacks, ref quantity))
            {
                quantityServings = quantity;
                return recipe;
            }
        }
        return null;
    }
}

public class WaterTightContainableProps
{
    public float ItemsPerLitre = 1f;
    public FoodNutritionProperties NutritionPropsPerLitre;
}

// A liquid container keeps its liquid as the stack in slot 0 of its "contents" tree.
public class BlockLiquidContainerBase : BlockContainer
{
    // Drinks up to one litre: its nutrition feeds and heals the drinker, the litre leaves the container.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void tryEatStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity)
    {
        ItemStack containerStack = slot?.Itemstack;
        ItemStack content = GetContent(containerStack);
        if (content == null || byEntity == null || secondsUsed < 0.95f || byEntity.World?.Side != EnumAppSide.Server) return;
        WaterTightContainableProps props = GetContainableProps(content);
        FoodNutritionProperties nutrition = props?.NutritionPropsPerLitre;
        if (nutrition == null) return;
        float itemsPerLitre = props.ItemsPerLitre;
        float litres = Math.Min(1f, content.StackSize / itemsPerLitre);
        byEntity.GetBehavior<EntityBehaviorHunger>()?.OnEntityReceiveSaturation(nutrition.Satiety * litres, nutrition.FoodCategory, 10f, 1f);
        if (nutrition.Health > 0f) byEntity.ReceiveDamage(new DamageSource { Type = EnumDamageType.Heal }, nutrition.Health * litres);
        content.StackSize -= (int)Math.Round(litres * itemsPerLitre);
        SetContent(containerStack, content.StackSize > 0 ? content : null);
        slot.MarkDirty();
    }

    // Puts the liquid into slot 0 of the container block entity at that position; returns the items moved.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public int TryPutLiquid(BlockPos pos, ItemStack liquidStack, float desiredLitres)
    {
        if (liquidStack == null || pos == null) return 0;
        ItemSlot slot = (api?.World?.BlockAccessor.GetBlockEntity(pos) as BlockEntityContainer)?.Inventory?[0];
        if (slot == null) return 0;
        float itemsPerLitre = GetContainableProps(liquidStack)?.ItemsPerLitre ?? 1f;
        // Only the desired litres and the offered stack limit the amount here, whereas the game's
        // container also caps it by its own free capacity in litres.
        int moved = Math.Min(liquidStack.StackSize, (int)(desiredLitres * itemsPerLitre));
        if (moved <= 0) return 0;
        if (slot.Itemstack == null)
        {
            slot.Itemstack = liquidStack.Clone();
            slot.Itemstack.StackSize = moved;
        }
        else if (slot.Itemstack.Collectible == liquidStack.Collectible)
        {
            slot.Itemstack.StackSize += moved;
        }
        else
        {
            return 0;
        }
        slot.MarkDirty();
        return moved;
    }

    public ItemStack GetContent(ItemStack containerStack)
    {
        return containerStack?.Attributes?.GetTreeAttribute("contents")?.GetItemstack("0");
    }

    public void SetContent(ItemStack containerStack, ItemStack content)
    {
        SetContents(containerStack, content == null ? new ItemStack[0] : new[] { content });
    }

    public float GetCurrentLitres(ItemStack containerStack)
    {
        ItemStack content = GetContent(containerStack);
        if (content == null) return 0f;
        return content.StackSize / (GetContainableProps(content)?.ItemsPerLitre ?? 1f);
    }

    // The liquid's "waterTightContainerProps" attribute.
    public static WaterTightContainableProps GetContainableProps(ItemStack stack)
    {
        JsonObject props = stack?.Collectible?.Attributes?["waterTightContainerProps"];
        return props != null && props.Exists ? props.AsObject<WaterTightContainableProps>() : null;
    }

    // Also names the liquid's food category and the satiety of drinking all of it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
        FoodNutritionProperties nutrition = GetContainableProps(GetContent(inSlot?.Itemstack))?.NutritionPropsPerLitre;
        if (nutrition == null) return;
        dsc.AppendLine(Vintagestory.API.Config.Lang.Get("Food Category: {0}", Vintagestory.API.Config.Lang.Get("foodcategory-" + nutrition.FoodCategory.ToString().ToLowerInvariant())));
        dsc.AppendLine(Vintagestory.API.Config.Lang.Get("liquid-when-drunk-saturation", nutrition.Satiety * GetCurrentLitres(inSlot.Itemstack)));
    }
}

public class RecipeRegistrySystem : ModSystem
{
    public List<BarrelRecipe> BarrelRecipes = new List<BarrelRecipe>();
    public List<CookingRecipe> CookingRecipes = new List<CookingRecipe>();
}

public static class ApiAdditions
{
    public static List<CookingRecipe> GetCookingRecipes(this ICoreAPI api)
    {
        return api?.ModLoader?.GetModSystem<RecipeRegistrySystem>()?.CookingRecipes;
    }
}
