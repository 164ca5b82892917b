// Stand-in for the game's item stacks of Vintagestory.API.Common: ItemStack, JSON item stacks and block drops.
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common;

public class ItemStack
{
    public EnumItemClass Class;
    public int Id;
    public int StackSize;
    public ITreeAttribute Attributes { get; set; } = new TreeAttribute();
    public CollectibleObject Collectible { get; set; }

    public Block Block => Collectible as Block;
    public Item Item => Collectible as Item;

    public ItemStack() { }

    public ItemStack(CollectibleObject collectible, int stacksize = 1)
    {
        Collectible = collectible;
        Class = collectible?.ItemClass ?? EnumItemClass.Item;
        Id = collectible?.Id ?? 0;
        StackSize = stacksize;
    }

    public ItemStack Clone()
    {
        return new ItemStack
        {
            Class = Class,
            Id = Id,
            StackSize = StackSize,
            Collectible = Collectible,
            Attributes = Attributes?.Clone() ?? new TreeAttribute(),
        };
    }

    public string GetName() => Collectible?.GetHeldItemName(this) ?? "";

    // Looks the collectible up again by its code in that world; false when the world has none.
    public bool ResolveBlockOrItem(IWorldAccessor resolver)
    {
        // Unlike the game, which looks the collectible up by Id and returns false when nothing
        // matches, this stub looks it up by code and keeps the old collectible on no match, so it
        // still returns true.
        AssetLocation code = Collectible?.Code;
        if (code != null && resolver != null)
        {
            CollectibleObject found = Class == EnumItemClass.Block ? resolver.GetBlock(code) : resolver.GetItem(code);
            if (found != null)
            {
                Collectible = found;
                Id = found.Id;
            }
        }
        return Collectible != null;
    }

    public override string ToString() => StackSize + "x " + (Collectible?.Code?.ToString() ?? "?");
}

public class JsonItemStack
{
    public EnumItemClass Type;
    public AssetLocation Code;
    public int StackSize = 1;
    public JsonObject Attributes;
    public ItemStack ResolvedItemstack;

    public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging = null)
    {
        CollectibleObject found = Code == null ? null : Type == EnumItemClass.Block ? resolver.GetBlock(Code) : resolver.GetItem(Code);
        ResolvedItemstack = found == null ? null : new ItemStack(found, StackSize);
        return ResolvedItemstack != null;
    }
}

public class BlockDropItemStack
{
    public EnumItemClass Type;
    public AssetLocation Code;
    public bool LastDrop;
    public ItemStack ResolvedItemstack;

    // A copy of the resolved stack, its size scaled by the rate (null when nothing is left).
    public ItemStack ToRandomItemstackForPlayer(IPlayer byPlayer, IWorldAccessor world, float rateFactor)
    {
        if (ResolvedItemstack == null) return null;
        ItemStack stack = ResolvedItemstack.Clone();
        // The game draws the quantity at random, but here it is fixed: size 3 at rate 0.5 gives
        // 1.5, which rounds to even, so 2.
        stack.StackSize = (int)Math.Round(stack.StackSize * rateFactor);
        return stack.StackSize > 0 ? stack : null;
    }
}
