/*
 * Checks the compact handbook mode on a fixed list of stacks, placed in the client's object cache
 * before the dialog opens. The lazily opened dialog is shared by all three tests, so any test that
 * changes the search text or the compact switch restores it in finally. Expected results are
 * slices of the stack array: the family heads all[0] and all[4], the thin wool all[3], the ropes
 * and the mod item. Hidden variants lead to their head, a head's page links its variants, and the
 * switch saves a setting and swaps the cache.
 */
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace IxdeTo.Tests;

// Wool colours fold by the shipped config rule, nine flags by the stack count; one thin wool,
// eight ropes (not more than 8) and a mod item stay apart.
public class HandbookTests
{
    private static readonly Lazy<(GuiDialogHandbook Dialog, ItemStack[] All)> Opened = new(() =>
    {
        ItemStack Wool(string color, string thickness) => new(new Item
        {
            Code = new AssetLocation("game", $"wool-{color}-{thickness}"),
            Variant = new LenientDictionary<string, string> { ["color"] = color, ["thickness"] = thickness },
        });
        ItemStack[] Patterned(string code, int count)
        {
            var item = new Item { Code = new AssetLocation("game", code) };
            return Enumerable.Range(0, count).Select(i => { var stack = new ItemStack(item); stack.Attributes.SetInt("pattern", i); return stack; }).ToArray();
        }
        // Indexes 0 to 2 are thick wool, 3 is thin wool, 4 to 12 are flags, 13 to 20 are ropes and
        // 21 is the mod item.
        ItemStack[] all = [Wool("red", "thick"), Wool("blue", "thick"), Wool("green", "thick"), Wool("red", "thin"), .. Patterned("flag", 9),
            .. Patterned("rope", 8), new(new Item { Code = new AssetLocation("lhbalancesync", "repairkit-mason") })];

        // The dialog builds its list from this cache entry, which opening is expected to replace
        // with the folded list.
        Capi.ObjectCache["handbookallstacks"] = all;
        var dialog = new GuiDialogHandbook(Capi);
        Capi.ModLoader.GetModSystem<ModSystemSurvivalHandbook>().dialog = dialog;
        dialog.OnGuiOpened();
        return (dialog, all);
    });

    private static ClientCoreAPI Capi => Game.Started.ClientApi;
    private static ItemStack[] Cached => (ItemStack[])Capi.ObjectCache["handbookallstacks"];
    private static string Placeholder(GuiDialogHandbook dialog) => dialog.overviewGui.GetTextInput("searchField").placeHolder;
    private static IEnumerable<ItemStack> Shown(GuiDialogHandbook dialog) => dialog.shownHandbookPages.Cast<GuiHandbookItemStackPage>().Select(page => page.Stack);

    [Fact]
    public void OpenHandbookShowsOneStackPerFamilyAndLeadsVariantsToIt()
    {
        var (dialog, all) = Opened.Value;

        Assert.Equal([all[0], all[3], all[4], .. all[13..]], Cached);
        // The shown pages leave out the mod item, which stays only in the cache.
        Assert.Equal([all[0], all[3], all[4], .. all[13..^1]], Shown(dialog));

        var listed = new List<ItemStack>();
        // Blue and green fold into the red thick head, which is listed once, and the thin wool
        // stays apart.
        foreach (var stack in all[1..4]) new CollectibleBehaviorHandbookTextAndExtraInfo(stack.Collectible).addToListUniquely(listed, stack);
        Assert.Equal([all[0], all[3]], listed);

        // Opening a hidden variant's page lands on its family head.
        dialog.OpenDetailPageFor(GuiHandbookItemStackPage.PageCodeForStack(all[2]));
        Assert.Equal(GuiHandbookItemStackPage.PageCodeForStack(all[0]), dialog.OpenedPageCode);

        dialog.currentSearchText = "wool-green";
        try
        {
            // A search for a folded variant shows its head.
            dialog.FilterItems();
            Assert.Equal([all[0]], Shown(dialog));
        }
        finally
        {
            dialog.currentSearchText = null;
        }
    }

    [Fact]
    public void FamilyMemberPageEndsWithClickableVariants()
    {
        var (dialog, all) = Opened.Value;
        RichTextComponentBase[] Info(ItemStack stack) => new CollectibleBehaviorHandbookTextAndExtraInfo(stack.Collectible)
            .GetHandbookInfo(new DummySlot(stack), Capi, all, code => dialog.OpenDetailPageFor(code));

        var info = Info(all[1]);
        var icons = info.OfType<ItemstackTextComponent>().ToArray();

        Assert.Equal("Variants: 3\n", info.OfType<RichTextComponent>().First().DisplayText);
        Assert.Equal(all[..3], icons.Select(icon => icon.Itemstack));
        Assert.IsType<ItemstackTextComponent>(info[^1]);
        // Clicking a variant icon opens that variant's own page, unlike the direct open above.
        icons[2].onStackClicked(icons[2].Itemstack);
        Assert.Equal(GuiHandbookItemStackPage.PageCodeForStack(all[2]), dialog.OpenedPageCode);
        // Thin wool has no family, so it gets no extra info.
        Assert.Empty(Info(all[3]));
    }

    [Fact]
    public void OverviewSwitchTogglesSavesAndChangesPlaceholder()
    {
        var (dialog, all) = Opened.Value;
        var toggle = dialog.overviewGui.GetSwitch("lhbalancesync-compact");
        // The cast exposes the saved values.
        var settings = (SettingsClass<bool>)Capi.Settings.Bool;
        Assert.True(toggle.On);
        Assert.Equal("Search (compact)...", Placeholder(dialog));

        // Switching off saves false, gives back the original array instance and shows every stack,
        // the mod item included.
        toggle.handler(false);
        try
        {
            Assert.False(settings.Values["lhbalancesync-compacthandbook"]);
            Assert.Same(all, Cached);
            Assert.Equal("Search...", Placeholder(dialog));
            Assert.Equal(all, Shown(dialog));
            // Reopening the dialog reads the saved setting.
            dialog.OnGuiOpened();
            Assert.False(dialog.overviewGui.GetSwitch("lhbalancesync-compact").On);
        }
        finally
        {
            toggle.handler(true);
        }

        Assert.True(settings.Values["lhbalancesync-compacthandbook"]);
        // 12 stacks: the thick wool head, the thin wool, one flag, eight ropes and the mod item.
        Assert.Equal(12, Cached.Length);
    }
}
