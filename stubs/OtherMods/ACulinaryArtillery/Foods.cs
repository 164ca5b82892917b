// Stand-in for the ACulinaryArtillery mod: expanded foods that keep their satiety per stack, raw ingredients and bottles.
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace ACulinaryArtillery;

public class ItemExpandedFood : Item
{
    // One satiety per food category, in category order; a zero gives no entry.
    public FoodNutritionProperties[] GetPropsFromArray(float[] satieties)
    {
        var props = new FoodNutritionProperties[satieties?.Length ?? 0];
        for (int i = 0; i < props.Length; i++)
        {
            if (satieties[i] > 0f) props[i] = new FoodNutritionProperties { FoodCategory = (EnumFoodCategory)i, Satiety = satieties[i] };
        }
        return props;
    }

    // Eating one item gives the satiety kept in its "expandedSats"; without them it is eaten as the game eats.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
    {
        if (slot?.Itemstack?.Attributes?["expandedSats"] is not FloatArrayAttribute sats)
        {
            base.OnHeldInteractStop(secondsUsed, slot, byEntity, blockSel, entitySel);
            return;
        }
        if (secondsUsed < 0.95f || byEntity?.World?.Side != EnumAppSide.Server) return;
        foreach (FoodNutritionProperties props in GetPropsFromArray(sats.value))
        {
            if (props != null) byEntity.GetBehavior<EntityBehaviorHunger>()?.OnEntityReceiveSaturation(props.Satiety, props.FoodCategory, 10f, 1f);
        }
        slot.TakeOut(1);
        slot.MarkDirty();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }
}

public class ItemExpandedRawFood : Item
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }
}

public class BlockBottle : BlockLiquidContainerBase
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
    }
}
