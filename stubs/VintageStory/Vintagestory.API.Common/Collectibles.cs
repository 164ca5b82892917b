// Stand-in for the game's collectibles of Vintagestory.API.Common: AssetLocation, CollectibleObject, Block, Item and their behaviours.
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;
using Vintagestory.GameContent;

namespace Vintagestory.API.Common;

public class AssetLocation : IEquatable<AssetLocation>
{
    public const string GameDomain = "game";

    public string Domain { get; set; } = GameDomain;
    public string Path { get; set; }

    public AssetLocation() { }

    // "domain:path", or just "path" in the game domain.
    public AssetLocation(string location)
    {
        int colon = location?.IndexOf(':') ?? -1;
        if (colon >= 0)
        {
            Domain = location.Substring(0, colon);
            Path = location.Substring(colon + 1);
        }
        else
        {
            Path = location;
        }
    }

    public AssetLocation(string domain, string path)
    {
        Domain = domain ?? GameDomain;
        Path = path;
    }

    public AssetLocation Clone() => new AssetLocation(Domain, Path);

    public bool Equals(AssetLocation other) => other is not null && Domain == other.Domain && Path == other.Path;
    public override bool Equals(object obj) => obj is AssetLocation other && Equals(other);
    public override int GetHashCode() => HashCode.Combine(Domain, Path);
    public override string ToString() => Domain + ":" + Path;

    public static bool operator ==(AssetLocation a, AssetLocation b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(AssetLocation a, AssetLocation b) => !(a == b);
}

public enum EnumItemClass
{
    Block,
    Item
}

public enum EnumTool
{
    Knife,
    Pickaxe,
    Axe,
    Sword,
    Shovel,
    Hammer,
    Spear,
    Bow,
    Shears,
    Sickle,
    Hoe,
    Saw,
    Chisel,
    Scythe,
    Wrench,
    Probe,
    Meter,
    Drill
}

public enum EnumHandHandling
{
    NotHandled,
    Handled,
    PreventDefault,
    PreventDefaultAction,
    PreventDefaultAnimation
}

public enum EnumHandling
{
    PassThrough,
    Handled,
    PreventDefault,
    PreventSubsequent
}

public enum EnumItemUseCancelReason
{
    ReleasedMouse,
    ChangeSlot,
    Destroyed,
    MovedAway,
    Death,
    OtherHand
}

public class CollectibleObject
{
    public int Id;
    public AssetLocation Code;
    public LenientDictionary<string, string> Variant = new LenientDictionary<string, string>();
    public JsonObject Attributes;
    public int Durability;
    public EnumTool? Tool;
    public CollectibleBehavior[] CollectibleBehaviors = new CollectibleBehavior[0];
    public FoodNutritionProperties NutritionProps;
    public TransitionableProperties[] TransitionableProps;
    public CombustibleProperties CombustibleProps;
    public GrindingProperties GrindingProps;
    public CrushingProperties CrushingProps;
    public ICoreAPI api;

    public virtual EnumItemClass ItemClass => EnumItemClass.Item;

    public virtual void OnLoaded(ICoreAPI api)
    {
        this.api = api;
        foreach (CollectibleBehavior behavior in CollectibleBehaviors)
        {
            behavior.OnLoaded(api);
        }
    }

    public bool HasBehavior<T>() where T : CollectibleBehavior => CollectibleBehaviors.Any(behavior => behavior is T);

    public T GetCollectibleBehavior<T>() where T : CollectibleBehavior => CollectibleBehaviors.OfType<T>().FirstOrDefault();

    // The code with one variant group's value swapped; variant values form the end of the path, in order.
    public AssetLocation CodeWithVariant(string type, string value)
    {
        if (Code == null) return null;
        if (!Variant.ContainsKey(type)) return Code.Clone();
        string suffix = string.Join("-", Variant.Values);
        string path = Code.Path;
        string prefix = path.EndsWith(suffix) ? path.Substring(0, path.Length - suffix.Length) : path + "-";
        IEnumerable<string> values = Variant.Select(pair => pair.Key == type ? value : pair.Value);
        return new AssetLocation(Code.Domain, prefix + string.Join("-", values));
    }

    public virtual EnumTool? GetTool(ItemSlot slot) => Tool;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public int GetMaxDurability(ItemStack itemstack)
    {
        return Durability;
    }

    public int GetRemainingDurability(ItemStack itemstack)
    {
        return itemstack.Attributes.GetInt("durability", GetMaxDurability(itemstack));
    }

    public void SetDurability(ItemStack itemstack, int amount)
    {
        itemstack.Attributes.SetInt("durability", amount);
    }

    // Lowers the stack's durability by the amount; at zero the slot is emptied (unless told not to).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageItem(IWorldAccessor world, Entity byEntity, ItemSlot itemSlot, int amount = 1, bool destroyOnZeroDurability = true)
    {
        ItemStack stack = itemSlot?.Itemstack;
        if (stack == null) return;
        int left = Math.Max(0, GetRemainingDurability(stack) - amount);
        stack.Attributes.SetInt("durability", left);
        if (left <= 0 && destroyOnZeroDurability)
        {
            itemSlot.Itemstack = null;
        }
        itemSlot.MarkDirty();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHeldItemName(ItemStack itemStack)
    {
        if (Code == null) return "";
        string kind = ItemClass == EnumItemClass.Block ? "block-" : "item-";
        return Lang.GetMatching(Code.Domain + ":" + kind + Code.Path);
    }

    /// <summary>
    /// This stub writes at most a durability line and a satiety line; the game's CollectibleObject
    /// writes many more lines of item info.
    /// </summary>
    public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
    {
        ItemStack stack = inSlot?.Itemstack;
        if (stack == null) return;
        int max = GetMaxDurability(stack);
        if (max > 1)
        {
            dsc.AppendLine(Lang.Get("Durability: {0} / {1}", GetRemainingDurability(stack), max));
        }
        FoodNutritionProperties nutrition = GetNutritionProperties(world, stack, null);
        if (nutrition != null)
        {
            dsc.AppendLine(Lang.Get("When eaten: {0} sat", nutrition.Satiety));
        }
    }

    public virtual FoodNutritionProperties GetNutritionProperties(IWorldAccessor world, ItemStack itemstack, Entity forEntity)
    {
        return NutritionProps;
    }

    public virtual CrushingProperties GetCrushingProperties(IWorldAccessor world, ItemStack itemstack)
    {
        return CrushingProps;
    }

    // The stack's progress towards the transition of that type, kept in its "transitionstate" tree.
    public virtual TransitionState UpdateAndGetTransitionState(IWorldAccessor world, ItemSlot inslot, EnumTransitionType type)
    {
        TransitionableProperties props = TransitionableProps?.FirstOrDefault(p => p != null && p.Type == type);
        ItemStack stack = inslot?.Itemstack;
        if (props == null || stack == null) return null;
        // This stub only reads a stored level and never advances it; the game's method also
        // updates the stack's transition progress from elapsed time.
        float level = stack.Attributes.GetTreeAttribute("transitionstate")?.GetFloat(type.ToString().ToLowerInvariant()) ?? 0f;
        return new TransitionState { Props = props, TransitionLevel = level };
    }

    public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handling)
    {
        foreach (CollectibleBehavior behavior in CollectibleBehaviors)
        {
            EnumHandling behaviorHandling = EnumHandling.PassThrough;
            behavior.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handling, ref behaviorHandling);
            if (behaviorHandling == EnumHandling.PreventSubsequent) return;
        }
        if (handling == EnumHandHandling.NotHandled && slot?.Itemstack != null && GetNutritionProperties(byEntity?.World, slot.Itemstack, byEntity) != null)
        {
            handling = EnumHandHandling.PreventDefault;
        }
    }

    public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
    {
        bool result = slot?.Itemstack != null && GetNutritionProperties(byEntity?.World, slot.Itemstack, byEntity) != null && secondsUsed < 1f;
        foreach (CollectibleBehavior behavior in CollectibleBehaviors)
        {
            EnumHandling behaviorHandling = EnumHandling.PassThrough;
            bool behaviorResult = behavior.OnHeldInteractStep(secondsUsed, slot, byEntity, blockSel, entitySel, ref behaviorHandling);
            if (behaviorHandling != EnumHandling.PassThrough) result = behaviorResult;
            if (behaviorHandling == EnumHandling.PreventSubsequent) return result;
        }
        return result;
    }

    public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel)
    {
        bool preventDefault = false;
        foreach (CollectibleBehavior behavior in CollectibleBehaviors)
        {
            EnumHandling behaviorHandling = EnumHandling.PassThrough;
            behavior.OnHeldInteractStop(secondsUsed, slot, byEntity, blockSel, entitySel, ref behaviorHandling);
            if (behaviorHandling != EnumHandling.PassThrough) preventDefault = true;
            if (behaviorHandling == EnumHandling.PreventSubsequent) return;
        }
        if (!preventDefault) tryEatStop(secondsUsed, slot, byEntity);
    }

    public virtual bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason)
    {
        bool result = true;
        foreach (CollectibleBehavior behavior in CollectibleBehaviors)
        {
            EnumHandling behaviorHandling = EnumHandling.PassThrough;
            bool behaviorResult = behavior.OnHeldInteractCancel(secondsUsed, slot, byEntity, blockSel, entitySel, cancelReason, ref behaviorHandling);
            if (behaviorHandling != EnumHandling.PassThrough) result = behaviorResult;
            if (behaviorHandling == EnumHandling.PreventSubsequent) return result;
        }
        return result;
    }

    public virtual string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity forEntity)
    {
        foreach (CollectibleBehavior behavior in CollectibleBehaviors)
        {
            EnumHandling behaviorHandling = EnumHandling.PassThrough;
            string animation = behavior.GetHeldTpUseAnimation(activeHotbarSlot, forEntity, ref behaviorHandling);
            if (behaviorHandling != EnumHandling.PassThrough) return animation;
        }
        return null;
    }

    // Eating after about a second of holding: one item gives its satiety and health and is used up.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void tryEatStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity)
    {
        ItemStack stack = slot?.Itemstack;
        if (stack == null || byEntity == null || secondsUsed < 0.95f) return;
        FoodNutritionProperties nutrition = GetNutritionProperties(byEntity.World, stack, byEntity);
        if (nutrition == null || byEntity.World?.Side != EnumAppSide.Server) return;
        // This stub gives the full satiety and health and never hands back the EatenStack; the
        // game's tryEatStop scales both by spoilage and does hand back the EatenStack.
        byEntity.GetBehavior<EntityBehaviorHunger>()?.OnEntityReceiveSaturation(nutrition.Satiety, nutrition.FoodCategory, 10f, 1f);
        if (nutrition.Health > 0)
        {
            byEntity.ReceiveDamage(new DamageSource { Type = EnumDamageType.Heal }, nutrition.Health);
        }
        slot.TakeOut(1);
        slot.MarkDirty();
    }

    public override string ToString() => Code?.ToString() ?? base.ToString();
}

public class Item : CollectibleObject
{
    public override EnumItemClass ItemClass => EnumItemClass.Item;
}

public class Block : CollectibleObject
{
    public BlockBehavior[] BlockBehaviors = new BlockBehavior[0];
    public BlockDropItemStack[] Drops;
    public string EntityClass;
    public BlockEntityBehaviorType[] BlockEntityBehaviors = new BlockEntityBehaviorType[0];
    public Cuboidf[] SelectionBoxes = { new Cuboidf(0, 0, 0, 1, 1, 1) };

    public override EnumItemClass ItemClass => EnumItemClass.Block;

    public T GetBehavior<T>() where T : class
    {
        foreach (BlockBehavior behavior in BlockBehaviors)
        {
            if (behavior is T found) return found;
        }
        return CollectibleBehaviors.OfType<T>().FirstOrDefault();
    }

    public T GetBEBehavior<T>(BlockPos pos) where T : BlockEntityBehavior
    {
        return api?.World?.BlockAccessor?.GetBlockEntity(pos)?.GetBehavior<T>();
    }

    public virtual Cuboidf[] GetSelectionBoxes(IBlockAccessor blockAccessor, BlockPos pos)
    {
        return SelectionBoxes;
    }

    public virtual bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        return false;
    }

    // Places the block when every behaviour allows it, then lets the behaviours do their own placing.
    public virtual bool TryPlaceBlock(IWorldAccessor world, IPlayer byPlayer, ItemStack itemstack, BlockSelection blockSel, ref string failureCode)
    {
        foreach (BlockBehavior behavior in BlockBehaviors)
        {
            EnumHandling handling = EnumHandling.PassThrough;
            bool allowed = behavior.CanPlaceBlock(world, byPlayer, blockSel, ref handling, ref failureCode);
            if (handling != EnumHandling.PassThrough && !allowed) return false;
        }
        foreach (BlockBehavior behavior in BlockBehaviors)
        {
            EnumHandling handling = EnumHandling.PassThrough;
            behavior.DoPlaceBlock(world, byPlayer, blockSel, itemstack, ref handling);
            if (handling == EnumHandling.PreventSubsequent) break;
        }
        // This stub never checks whether the spot can be replaced or whether the player may build
        // there, unlike the game's Block.TryPlaceBlock.
        world.BlockAccessor.SetBlock(Id, blockSel.Position);
        world.BlockAccessor.GetBlockEntity(blockSel.Position)?.OnBlockPlaced(itemstack);
        return true;
    }

    public virtual string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        return GetHeldItemName(new ItemStack(this));
    }

    // The hover text under the block's name: its block entity's info, then the behaviours'.
    public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        StringBuilder text = new StringBuilder();
        world.BlockAccessor.GetBlockEntity(pos)?.GetBlockInfo(forPlayer, text);
        foreach (BlockBehavior behavior in BlockBehaviors)
        {
            text.Append(behavior.GetPlacedBlockInfo(world, pos, forPlayer));
        }
        return text.ToString();
    }

    // The behaviours' drops first; the block's own drop list unless a behaviour prevents it.
    public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        List<ItemStack> result = new List<ItemStack>();
        bool preventDefault = false;
        foreach (BlockBehavior behavior in BlockBehaviors)
        {
            EnumHandling handling = EnumHandling.PassThrough;
            float multiplier = dropQuantityMultiplier;
            ItemStack[] drops = behavior.GetDrops(world, pos, byPlayer, ref multiplier, ref handling);
            if (drops != null) result.AddRange(drops);
            if (handling == EnumHandling.PreventSubsequent) return result.ToArray();
            if (handling == EnumHandling.PreventDefault) preventDefault = true;
        }
        if (preventDefault || Drops == null) return result.ToArray();
        foreach (BlockDropItemStack drop in Drops)
        {
            ItemStack stack = drop?.ToRandomItemstackForPlayer(byPlayer, world, dropQuantityMultiplier);
            if (stack == null) continue;
            result.Add(stack);
            if (drop.LastDrop) break;
        }
        return result.ToArray();
    }

    public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        world.BlockAccessor.GetBlockEntity(pos)?.OnBlockBroken(byPlayer);
        bool preventDefault = false;
        foreach (BlockBehavior behavior in BlockBehaviors)
        {
            EnumHandling handling = EnumHandling.PassThrough;
            behavior.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier, ref handling);
            if (handling == EnumHandling.PreventDefault) preventDefault = true;
            if (handling == EnumHandling.PreventSubsequent) return;
        }
        if (!preventDefault) SpawnDropsAndRemoveBlock(world, pos, byPlayer, dropQuantityMultiplier);
    }

    // Drops (server side) what GetDrops gives at the block's centre, then turns the block into air.
    public virtual void SpawnDropsAndRemoveBlock(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1f)
    {
        // This stub spawns drops for any player; the game's Block gives none to a player in
        // creative mode and also plays the break sound.
        if (world.Side == EnumAppSide.Server)
        {
            foreach (ItemStack stack in GetDrops(world, pos, byPlayer, dropQuantityMultiplier) ?? new ItemStack[0])
            {
                if (stack != null) world.SpawnItemEntity(stack, pos.ToVec3d().Add(0.5, 0.5, 0.5));
            }
        }
        world.BlockAccessor.SetBlock(0, pos);
    }
}

public class ItemStackRandomizer : Item
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnLoaded(ICoreAPI api)
    {
        base.OnLoaded(api);
    }
}

public class BlockEntityBehaviorType
{
    public string Name;
    public JsonObject properties;
}

public class CollectibleBehavior
{
    public CollectibleObject collObj;

    public CollectibleBehavior(CollectibleObject collObj)
    {
        this.collObj = collObj;
    }

    public virtual void Initialize(JsonObject properties) { }

    public virtual void OnLoaded(ICoreAPI api) { }

    public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling, ref EnumHandling handling) { }

    public virtual bool OnHeldInteractStep(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling)
    {
        return true;
    }

    public virtual void OnHeldInteractStop(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, ref EnumHandling handling) { }

    public virtual bool OnHeldInteractCancel(float secondsUsed, ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, EnumItemUseCancelReason cancelReason, ref EnumHandling handling)
    {
        return true;
    }

    public virtual string GetHeldTpUseAnimation(ItemSlot activeHotbarSlot, Entity forEntity, ref EnumHandling handling)
    {
        return null;
    }
}

public class BlockBehavior : CollectibleBehavior
{
    public Block block;

    public BlockBehavior(Block block) : base(block)
    {
        this.block = block;
    }

    public virtual bool CanPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref EnumHandling handling, ref string failureCode)
    {
        return true;
    }

    public virtual bool DoPlaceBlock(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ItemStack byItemStack, ref EnumHandling handling)
    {
        return false;
    }

    public virtual void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier, ref EnumHandling handling) { }

    public virtual ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer byPlayer, ref float dropChanceMultiplier, ref EnumHandling handling)
    {
        return null;
    }

    public virtual string GetPlacedBlockInfo(IWorldAccessor world, BlockPos pos, IPlayer forPlayer)
    {
        return "";
    }
}
