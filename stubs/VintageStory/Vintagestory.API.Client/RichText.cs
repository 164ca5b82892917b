// Stand-in for the game's rich text components (handbook texts): plain text, float clearing and item stack icons.
using Vintagestory.API.Common;

namespace Vintagestory.API.Client;

public enum EnumFloat { None, Left, Right, Inline }

public class RichTextComponentBase
{
    public ICoreClientAPI api;
    public EnumFloat Float = EnumFloat.Inline;

    public RichTextComponentBase(ICoreClientAPI api)
    {
        this.api = api;
    }
}

public class RichTextComponent : RichTextComponentBase
{
    public string DisplayText;
    public CairoFont Font;

    public RichTextComponent(ICoreClientAPI api, string displayText, CairoFont font) : base(api)
    {
        DisplayText = displayText;
        Font = font;
    }
}

public class ClearFloatTextComponent : RichTextComponentBase
{
    public float UnscaledMarginTop;

    public ClearFloatTextComponent(ICoreClientAPI api, float unScaleMarginTop = 0) : base(api)
    {
        UnscaledMarginTop = unScaleMarginTop;
    }
}

public class ItemstackTextComponent : RichTextComponentBase
{
    public ItemStack Itemstack;
    public double Size;
    public double RightSidePadding;
    public Action<ItemStack> onStackClicked;

    public ItemstackTextComponent(ICoreClientAPI capi, ItemStack itemstack, double size, double rightSidePadding = 0, EnumFloat floatType = EnumFloat.Left, Action<ItemStack> onStackClicked = null) : base(capi)
    {
        Itemstack = itemstack;
        Size = size;
        RightSidePadding = rightSidePadding;
        Float = floatType;
        this.onStackClicked = onStackClicked;
    }
}
