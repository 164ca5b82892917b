// Stand-in for the game's client GUI: the gui API, dialogs, composers, elements, bounds, fonts and styles.
using Cairo;
using Vintagestory.API.Config;

namespace Vintagestory.API.Client;

public interface IGuiAPI
{
    List<GuiDialog> OpenedGuis { get; }
    int LoadCairoTexture(ImageSurface surface, bool linearMag);
}

public class GuiDialog
{
    public ICoreClientAPI capi;
    public DlgComposers Composers = new();

    public GuiDialog() { }

    public GuiDialog(ICoreClientAPI capi)
    {
        this.capi = capi;
    }

    public GuiComposer SingleComposer
    {
        get => Composers["single"];
        set => Composers["single"] = value;
    }

    public virtual void OnGuiOpened() { }

    public virtual void OnGuiClosed() { }
}

public class HudElement : GuiDialog
{
    public HudElement() { }

    public HudElement(ICoreClientAPI capi) : base(capi) { }
}

public class DlgComposers : IEnumerable<KeyValuePair<string, GuiComposer>>
{
    public Dictionary<string, GuiComposer> dialogComposers = new();

    public GuiComposer this[string key]
    {
        get => dialogComposers.TryGetValue(key, out var composer) ? composer : null;
        set => dialogComposers[key] = value;
    }

    public IEnumerator<KeyValuePair<string, GuiComposer>> GetEnumerator() => dialogComposers.GetEnumerator();

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public class GuiComposer
{
    public ICoreClientAPI Api;
    public ElementBounds Bounds;
    public string DialogName;
    public bool Composed;
    public Dictionary<string, GuiElement> interactiveElements = new();
    public List<GuiElement> staticElements = new();

    public GuiComposer(ICoreClientAPI api, ElementBounds bounds, string dialogName)
    {
        Api = api;
        Bounds = bounds;
        DialogName = dialogName;
    }

    /// <summary>
    /// Compose here only sets the Composed flag, and focusFirstElement is ignored; the game's
    /// composer builds the element bounds and renders the static elements at this point.
    /// </summary>
    public GuiComposer Compose(bool focusFirstElement = true)
    {
        Composed = true;
        return this;
    }

    public GuiComposer AddInteractiveElement(GuiElement element, string key = null)
    {
        interactiveElements[key ?? "element-" + interactiveElements.Count] = element;
        return this;
    }

    public GuiComposer AddStaticElement(GuiElement element, string key = null)
    {
        staticElements.Add(element);
        if (key != null) interactiveElements[key] = element;
        return this;
    }

    public GuiElement GetElement(string key) => key != null && interactiveElements.TryGetValue(key, out var element) ? element : null;

    public GuiElementStatbar GetStatbar(string key) => GetElement(key) as GuiElementStatbar;

    public GuiElementSwitch GetSwitch(string key) => GetElement(key) as GuiElementSwitch;

    public GuiElementTextInput GetTextInput(string key) => GetElement(key) as GuiElementTextInput;

    public GuiElementFlatList GetFlatList(string key) => GetElement(key) as GuiElementFlatList;

    public GuiElementScrollbar GetScrollbar(string key) => GetElement(key) as GuiElementScrollbar;

    public GuiComposer AddSwitch(Action<bool> onToggle, ElementBounds bounds, string key = null, double size = 30, double padding = 4)
        => AddInteractiveElement(new GuiElementSwitch(Api, onToggle, bounds, size, padding), key);

    public GuiComposer AddStaticText(string text, CairoFont font, ElementBounds bounds, string key = null)
        => AddStaticElement(new GuiElementStaticText(Api, text, font, bounds), key);

    public GuiComposer AddHoverText(string text, CairoFont font, int width, ElementBounds bounds, string key = null)
        => AddInteractiveElement(new GuiElementHoverText(Api, text, font, width, bounds), key);
}

public class GuiElement
{
    public ICoreClientAPI api;
    public ElementBounds Bounds;

    public GuiElement(ICoreClientAPI capi, ElementBounds bounds)
    {
        api = capi;
        Bounds = bounds;
    }

    public static double scaled(double value) => value * RuntimeEnv.GUIScale;

    public virtual void RenderInteractiveElements(float deltaTime) { }
}

public class GuiElementStatbar : GuiElement
{
    public float value;
    public float minValue;
    public float maxValue = 100;
    public bool rightToLeft;

    public GuiElementStatbar(ICoreClientAPI capi, ElementBounds bounds, bool rightToLeft = false) : base(capi, bounds)
    {
        this.rightToLeft = rightToLeft;
    }

    /// <summary>
    /// The stub's statbar draws nothing; the game's statbar draws its bar filled to the current
    /// value between minValue and maxValue.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public override void RenderInteractiveElements(float deltaTime) { }
}

public class GuiElementSwitch : GuiElement
{
    public Action<bool> handler;
    public double size;
    public double padding;
    public bool On;

    public GuiElementSwitch(ICoreClientAPI capi, Action<bool> onToggle, ElementBounds bounds, double size = 30, double padding = 4) : base(capi, bounds)
    {
        handler = onToggle;
        this.size = size;
        this.padding = padding;
    }
}

public class GuiElementStaticText : GuiElement
{
    public string Text;
    public CairoFont Font;

    public GuiElementStaticText(ICoreClientAPI capi, string text, CairoFont font, ElementBounds bounds) : base(capi, bounds)
    {
        Text = text;
        Font = font;
    }
}

public class GuiElementHoverText : GuiElement
{
    public string Text;
    public CairoFont Font;
    public int Width;

    public GuiElementHoverText(ICoreClientAPI capi, string text, CairoFont font, int width, ElementBounds bounds) : base(capi, bounds)
    {
        Text = text;
        Font = font;
        Width = width;
    }
}

public class GuiElementTextInput : GuiElement
{
    public string placeHolder;

    public GuiElementTextInput(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }

    public void SetPlaceHolderText(string text) => placeHolder = text;
}

public interface IFlatListItem { }

public class GuiElementFlatList : GuiElement
{
    public List<IFlatListItem> elements = new();
    public ElementBounds insideBounds;
    public double unscaledCellHeight = 40;
    public double unscaledCellSpacing = 5;

    public GuiElementFlatList(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds)
    {
        insideBounds = new ElementBounds();
    }

    // The inner height is one cell plus spacing per listed item.
    public void CalcTotalHeight()
    {
        insideBounds.fixedHeight = elements.Count * (unscaledCellHeight + unscaledCellSpacing);
    }
}

public class GuiElementScrollbar : GuiElement
{
    public float visibleHeight;
    public float totalHeight;

    public GuiElementScrollbar(ICoreClientAPI capi, ElementBounds bounds) : base(capi, bounds) { }

    public void SetHeights(float visibleHeight, float totalHeight)
    {
        this.visibleHeight = visibleHeight;
        this.totalHeight = totalHeight;
    }
}

public class ElementBounds
{
    public double fixedX;
    public double fixedY;
    public double fixedWidth;
    public double fixedHeight;
    public double renderX;
    public double renderY;

    public double OuterWidth => GuiElement.scaled(fixedWidth);
    public double OuterHeight => GuiElement.scaled(fixedHeight);

    public static ElementBounds Fixed(double fixedX, double fixedY, double fixedWidth, double fixedHeight)
        => new() { fixedX = fixedX, fixedY = fixedY, fixedWidth = fixedWidth, fixedHeight = fixedHeight };
}

public static class GuiStyle
{
    public static double ElementToDialogPadding = 20;
}

public class CairoFont
{
    public double UnscaledFontsize;
    public FontWeight FontWeight = FontWeight.Normal;
    public double[] Color = new double[] { 1, 1, 1, 1 };

    public static CairoFont WhiteSmallText() => new() { UnscaledFontsize = 16 };

    public static CairoFont WhiteDetailText() => new() { UnscaledFontsize = 14 };

    public CairoFont WithWeight(FontWeight weight)
    {
        FontWeight = weight;
        return this;
    }
}
