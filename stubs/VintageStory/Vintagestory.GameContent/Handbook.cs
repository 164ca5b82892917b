// Stand-in for the game's Vintagestory.GameContent types: the survival handbook (dialog, pages, handbook info behaviour).
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Config;

namespace Vintagestory.GameContent;

public abstract class GuiHandbookPage : IFlatListItem
{
    public string CategoryCode;
    public abstract string PageCode { get; }
    public virtual bool IsDuplicate => false;
}

public class GuiHandbookItemStackPage : GuiHandbookPage
{
    public ItemStack Stack;
    public string TextCacheTitle;
    public string TextCacheAll;
    public bool isDuplicate;

    // The title is the stack's name; the search text starts as the title.
    public GuiHandbookItemStackPage(ICoreClientAPI capi, ItemStack stack)
    {
        Stack = stack;
        CategoryCode = "stack";
        TextCacheTitle = stack?.Collectible?.GetHeldItemName(stack) ?? "";
        TextCacheAll = TextCacheTitle;
    }

    public override string PageCode => PageCodeForStack(Stack);

    public override bool IsDuplicate
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => isDuplicate;
    }

    // "handbook-" plus the class and code of the stack's collectible.
    public static string PageCodeForStack(ItemStack stack)
    {
        CollectibleObject collectible = stack?.Collectible;
        return "handbook-" + (collectible?.ItemClass == EnumItemClass.Block ? "block-" : "item-") + collectible?.Code;
    }
}

public class GuiHandbookMealRecipePage : GuiHandbookPage
{
    public string RecipeCode;

    public GuiHandbookMealRecipePage()
    {
        CategoryCode = "stack";
    }

    public override string PageCode => "handbook-mealrecipe-" + RecipeCode;
}

public class GuiDialogHandbook
{
    public string currentSearchText;
    public string currentCatgoryCode;
    public List<GuiHandbookPage> allHandbookPages = new List<GuiHandbookPage>();
    public List<IFlatListItem> shownHandbookPages = new List<IFlatListItem>();
    public GuiComposer overviewGui;
    public double listHeight = 500;
    public bool loadingPagesAsync;
    public string OpenedPageCode;
    public ICoreClientAPI capi;

    // One stack page per stack of the handbook's cache ("handbookallstacks").
    public GuiDialogHandbook(ICoreClientAPI capi)
    {
        // Pages are built at once from the cache here and loadingPagesAsync is never set, unlike
        // the game's dialog, which loads its pages in a background task.
        this.capi = capi;
        foreach (ItemStack stack in capi.ObjectCache.GetValueOrDefault("handbookallstacks") as ItemStack[] ?? []) allHandbookPages.Add(new GuiHandbookItemStackPage(capi, stack));
    }

    /// <summary>
    /// Only records the code and always returns true, even for a code that has no page, unlike the
    /// game's dialog, which looks the page up and opens its detail view.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool OpenDetailPageFor(string pageCode)
    {
        OpenedPageCode = pageCode;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnGuiOpened()
    {
        initOverviewGui();
        FilterItems();
    }

    // Shows the pages of the current category whose search text (a stack page's TextCacheAll) holds the query, duplicates left out.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FilterItems()
    {
        shownHandbookPages.Clear();
        foreach (GuiHandbookPage page in allHandbookPages)
        {
            if (page == null || page.IsDuplicate) continue;
            if (currentCatgoryCode != null && page.CategoryCode != currentCatgoryCode) continue;
            string text = page is GuiHandbookItemStackPage stackPage ? stackPage.TextCacheAll : page.PageCode;
            if (!string.IsNullOrEmpty(currentSearchText) && text?.Contains(currentSearchText, StringComparison.OrdinalIgnoreCase) != true) continue;
            shownHandbookPages.Add(page);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void initOverviewGui()
    {
        overviewGui = new GuiComposer(capi, ElementBounds.Fixed(0, 0, 400, listHeight), "handbook-overview")
            .AddInteractiveElement(new GuiElementTextInput(capi, ElementBounds.Fixed(0, 0, 300, 30)), "searchField")
            .AddInteractiveElement(new GuiElementFlatList(capi, ElementBounds.Fixed(0, 40, 400, listHeight)) { elements = shownHandbookPages }, "stacklist")
            .AddInteractiveElement(new GuiElementScrollbar(capi, ElementBounds.Fixed(400, 40, 20, listHeight)), "scrollbar")
            .Compose();
        overviewGui.GetTextInput("searchField").SetPlaceHolderText(Lang.Get("Search..."));
    }
}

public class ModSystemSurvivalHandbook : ModSystem
{
    public GuiDialogHandbook dialog;
}

public class CollectibleBehaviorHandbookTextAndExtraInfo : CollectibleBehavior
{
    public CollectibleBehaviorHandbookTextAndExtraInfo(CollectibleObject collObj) : base(collObj)
    {
    }

    // The handbook text of a stack: its components, none in the stand-in.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public RichTextComponentBase[] GetHandbookInfo(ItemSlot inSlot, ICoreClientAPI capi, ItemStack[] allStacks, ActionConsumable<string> openDetailPageFor)
    {
        return new RichTextComponentBase[0];
    }

    // Adds the entry unless the list already holds a stack for the same page.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void addToListUniquely(List<ItemStack> list, ItemStack entry)
    {
        if (entry == null) return;
        string page = GuiHandbookItemStackPage.PageCodeForStack(entry);
        if (list.Any(stack => GuiHandbookItemStackPage.PageCodeForStack(stack) == page)) return;
        list.Add(entry);
    }
}
