/*
 * Folds the handbook's item stacks into variant families and shows one representative stack per
 * family, using Harmony patches on the handbook dialog, its stack pages and its info behaviour.
 * EnsureStacks builds the families once from the cached stack array. EnsurePages runs once the
 * dialog has loaded its pages: it points each hidden variant's page at the representative's page,
 * adds the hidden titles to the representative's search text and builds the list shown for an
 * empty query. Apply writes the current mode into the stack cache and into the search text, and it
 * runs on every handbook open and on every toggle. All state is static and shared by the patches,
 * and Dispose puts the full array back and clears that state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Cairo;
using HarmonyLib;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace IxdeTo.Fixes;

public class CompactHandbook : ModSystem
{
    /// <summary>
    /// The same id is passed to UnpatchAll in Dispose, so only the patches made here are removed.
    /// </summary>
    private const string HarmonyId = "lhbalancesync.compacthandbook";
    /// <summary>
    /// The client setting that keeps the switch state between sessions; it defaults to on when
    /// missing.
    /// </summary>
    private const string SettingKey = "lhbalancesync-compacthandbook";
    /// <summary>
    /// ComposePrefix looks up this element key so that the switch is never added to a composer
    /// twice.
    /// </summary>
    private const string SwitchKey = "lhbalancesync-compact";
    /// <summary>
    /// Members past this count are not drawn as icons; they are reported as a number instead.
    /// </summary>
    private const int MaxVariantIcons = 64;

    /// <summary>
    /// After EnsureStacks this holds only collectibles whose family has two or more stacks, because
    /// families of one are removed.
    /// </summary>
    private static readonly Dictionary<CollectibleObject, VariantGroup> GroupByCollectible = new();
    /// <summary>
    /// Pages of family members other than the representative; IsDuplicatePostfix reports them as
    /// duplicates and the empty-query list leaves them out.
    /// </summary>
    private static readonly HashSet<GuiHandbookPage> HiddenPages = new();
    // код страницы сведённого стака -> код представителя: открытие и переходы уводятся на него
    private static readonly Dictionary<string, string> Redirect = new();
    // страница представителя -> (исходная поисковая строка, она же с названиями скрытых вариантов)
    private static readonly Dictionary<GuiHandbookItemStackPage, (string all, string compact)> SearchText = new();
    /// <summary>
    /// Page codes already added to each list instance; the weak table lets an entry go away
    /// together with its list.
    /// </summary>
    private static readonly ConditionalWeakTable<List<ItemStack>, HashSet<string>> SeenInList = new();
    // страницы, которые показываются в компактном режиме при пустом запросе
    private static readonly List<GuiHandbookPage> EmptyView = new();
    /// <summary>
    /// Private fields of GuiDialogHandbook, read by reflection because the handbook does not expose
    /// them.
    /// </summary>
    private static readonly FieldInfo SearchTextField = AccessTools.Field(typeof(GuiDialogHandbook), "currentSearchText");
    private static readonly FieldInfo ShownField = AccessTools.Field(typeof(GuiDialogHandbook), "shownHandbookPages");
    private static readonly FieldInfo OverviewField = AccessTools.Field(typeof(GuiDialogHandbook), "overviewGui");
    private static readonly FieldInfo ListHeightField = AccessTools.Field(typeof(GuiDialogHandbook), "listHeight");

    private static ICoreClientAPI _capi;
    private static HandbookConfig _cfg;
    private static bool _enabled;
    /// <summary>
    /// _full is the handbook's own array and _compact is the same array without hidden members, in
    /// the same order.
    /// </summary>
    private static ItemStack[] _full;
    private static ItemStack[] _compact;
    private static bool _pagesReady;

    private Harmony _harmony;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

    /// <summary>
    /// The config and the saved setting are read before patching, because the patches use them
    /// straight away.
    /// </summary>
    public override void StartClientSide(ICoreClientAPI api)
    {
        _capi = api;
        _cfg = LoadConfig(api);
        _enabled = api.Settings.Bool.Get(SettingKey, true);
        _harmony = new Harmony(HarmonyId);
        var self = typeof(CompactHandbook);
        Patch(AccessTools.PropertyGetter(typeof(GuiHandbookItemStackPage), "IsDuplicate"), null, nameof(IsDuplicatePostfix));
        Patch(AccessTools.Method(typeof(GuiDialogHandbook), "OpenDetailPageFor"), nameof(OpenDetailPrefix));
        Patch(AccessTools.Method(typeof(GuiDialogHandbook), "OnGuiOpened"), nameof(OnGuiOpenedPrefix));
        Patch(AccessTools.Method(typeof(CollectibleBehaviorHandbookTextAndExtraInfo), nameof(CollectibleBehaviorHandbookTextAndExtraInfo.GetHandbookInfo)), null, nameof(GetHandbookInfoPostfix));
        Patch(AccessTools.Method(typeof(CollectibleBehaviorHandbookTextAndExtraInfo), "addToListUniquely"), nameof(AddToListUniquelyPrefix));
        Patch(AccessTools.Method(typeof(GuiComposer), nameof(GuiComposer.Compose)), nameof(ComposePrefix));
        Patch(AccessTools.Method(typeof(GuiDialogHandbook), "FilterItems"), nameof(FilterItemsPrefix));
        Patch(AccessTools.Method(typeof(GuiDialogHandbook), "initOverviewGui"), null, nameof(InitOverviewPostfix));

        void Patch(MethodBase target, string prefix = null, string postfix = null)
        {
            // A target that cannot be found is logged and skipped, so only the feature that relies
            // on it stops working.
            if (target == null) { api.Logger.Warning("[lhbalancesync] Сжатый справочник: не найден метод для патча, часть режима не работает"); return; }
            _harmony.Patch(target,
                prefix is null ? null : new HarmonyMethod(self, prefix),
                postfix is null ? null : new HarmonyMethod(self, postfix));
        }
    }

    public override void Dispose()
    {
        // Puts the full stack array back into the cache so the handbook does not stay compact
        // after the mod unloads.
        if (_full != null && _capi != null) _capi.ObjectCache["handbookallstacks"] = _full;
        _harmony?.UnpatchAll(HarmonyId);
        _capi = null; _compact = null; _full = null;
        GroupByCollectible.Clear(); HiddenPages.Clear(); Redirect.Clear(); SearchText.Clear(); EmptyView.Clear();
        _pagesReady = false;
    }

    /// <summary>
    /// Looked up again on every use; it is null until the handbook system has created its dialog.
    /// </summary>
    private static GuiDialogHandbook Dialog => AccessTools.Field(typeof(ModSystemSurvivalHandbook), "dialog")
        .GetValue(_capi.ModLoader.GetModSystem<ModSystemSurvivalHandbook>(true)) as GuiDialogHandbook;

    // полный список стаков берётся из кеша справочника один раз, по нему строятся семейства вариантов
    private static bool EnsureStacks()
    {
        if (_full != null) return true;
        _full = ObjectCacheUtil.TryGet<ItemStack[]>(_capi, "handbookallstacks");
        // The cache may still be empty at this point; _full stays null, so a later Apply tries
        // again.
        if (_full == null) return false;

        var rules = _cfg.VariantRules.Where(r => r.Groups is { Length: > 0 }).ToArray();
        var attrExclude = Patterns(_cfg.AttributeExclude);
        // Counts stacks per collectible for the attribute fallback in GroupKey.
        var perCollectible = _full.GroupBy(s => s.Collectible).ToDictionary(g => g.Key, g => g.Count());

        var byKey = new Dictionary<string, VariantGroup>();
        foreach (var stack in _full)
        {
            string key = GroupKey(stack.Collectible, rules, attrExclude, perCollectible);
            if (key == null) continue;
            // The first stack found for a key becomes the family's representative and also its
            // first member.
            if (!byKey.TryGetValue(key, out var g)) byKey[key] = g = new VariantGroup { Rep = stack };
            g.Members.Add(stack);
            GroupByCollectible[stack.Collectible] = g;
        }

        var hidden = new HashSet<ItemStack>();
        foreach (var g in byKey.Values)
        {
            // A family with one stack is not folded: its collectible leaves the map and its page
            // gets no redirect.
            if (g.Members.Count < 2) { GroupByCollectible.Remove(g.Rep.Collectible); continue; }
            g.RepPageCode = GuiHandbookItemStackPage.PageCodeForStack(g.Rep);
            // Members are compared by reference, so only the representative object itself stays
            // visible.
            foreach (var s in g.Members) if (s != g.Rep) hidden.Add(s);
        }
        _compact = _full.Where(s => !hidden.Contains(s)).ToArray();

        _capi.Logger.Notification($"[lhbalancesync] Сжатый справочник: {_full.Length} стаков → {_compact.Length}, семейств {byKey.Values.Count(g => g.Members.Count > 1)}");
        return true;
    }

    // ключ семейства для стака либо null, если стак отдельный. У семейства должен быть представитель, остальное прячется.
    private static string GroupKey(CollectibleObject c, HandbookVariantRule[] rules, Regex[] attrExclude, Dictionary<CollectibleObject, int> perCollectible)
    {
        // Rules are tried in order and the first rule that matches decides the key.
        if (c?.Code == null) return null;
        string code = c.Code.ToString();
        foreach (var rule in rules)
        {
            string[] removed;
            // A rule applies only if the collectible has at least one of the rule's variant
            // groups; those groups are left out of the key.
            if (c.Variant == null || (removed = rule.Groups.Where(g => c.Variant.ContainsKey(g)).ToArray()) is { Length: 0 }) continue;
            if (!rule.CodeRegex.Any(p => p.IsMatch(code)) || rule.ExcludeRegex.Any(p => p.IsMatch(code))) continue;
            var kept = c.Variant.Where(kv => !removed.Contains(kv.Key)).Select(kv => kv.Value);
            // Worked example: groups ["color"] and game:wool-red-thick with variants color=red,
            // thickness=thick give removed=["color"] and kept "thick", so the key is
            // "v|color|game:wool|thick" and every colour of thick wool shares it.
            return $"v|{string.Join(",", removed)}|{c.Code.Domain}:{c.Code.Path.Split('-')[0]}|{string.Join("-", kept)}";
        }
        // The fallback folds every stack of one collectible when there are more stacks than the
        // threshold, for example 5 stacks against a threshold of 3, unless an exclude pattern
        // matches the code.
        if (perCollectible.GetValueOrDefault(c) > _cfg.AttributeVariantThreshold && !attrExclude.Any(p => p.IsMatch(code)))
            return "a|" + code;
        return null;
    }

    /// <summary>
    /// A code without a domain gets "game:", and '*' becomes '.*' in an anchored pattern, so
    /// "plank-*" gives ^game:plank-.*$; a null array gives no patterns.
    /// </summary>
    private static Regex[] Patterns(string[] codes) => (codes ?? []).Select(p => p.Contains(':') ? p : "game:" + p)
        .Select(p => new Regex("^" + Regex.Escape(p).Replace(@"\*", ".*") + "$", RegexOptions.Compiled)).ToArray();

    private static HandbookConfig LoadConfig(ICoreClientAPI api)
    {
        HandbookConfig cfg = null;
        // A missing asset gives null and a parse error is logged, and in both cases the defaults
        // are used.
        try { cfg = api.Assets.TryGet(new AssetLocation("lhbalancesync", "config/compactbook.json"))?.ToObject<HandbookConfig>(); }
        catch (Exception e) { api.Logger.Error("[lhbalancesync] Сжатый справочник: не читается config/compactbook.json: " + e.Message); }
        cfg ??= new HandbookConfig();
        // Each rule's patterns are compiled once here so that GroupKey can reuse them.
        foreach (var r in cfg.VariantRules) { r.CodeRegex = Patterns(r.Codes); r.ExcludeRegex = Patterns(r.Exclude); }
        return cfg;
    }

    // Страницы разбираются один раз, когда справочник их уже загрузил: страницы скрытых вариантов
    // ведут на представителя, а его поисковая строка дополняется их названиями.
    private static void EnsurePages()
    {
        if (_pagesReady || _full == null) return;
        var dialog = Dialog;
        // Nothing is done while pages are still loading asynchronously; _pagesReady stays false,
        // so the next Apply tries again.
        if (dialog == null || (bool)AccessTools.Field(typeof(GuiDialogHandbook), "loadingPagesAsync").GetValue(dialog)) return;

        var allPages = (List<GuiHandbookPage>)AccessTools.Field(typeof(GuiDialogHandbook), "allHandbookPages").GetValue(dialog);
        var repPage = new Dictionary<VariantGroup, GuiHandbookItemStackPage>();
        var hiddenTitles = new Dictionary<VariantGroup, HashSet<string>>();
        var aliases = new List<(GuiHandbookItemStackPage page, VariantGroup g)>();
        foreach (var page in allPages)
        {
            if (page is not GuiHandbookItemStackPage ip || ip.Stack?.Collectible == null || !GroupByCollectible.TryGetValue(ip.Stack.Collectible, out var g)) continue;
            // The representative's page is found by reference equality with Rep; every other page
            // of the family becomes an alias.
            if (ip.Stack == g.Rep) { repPage[g] = ip; continue; }
            aliases.Add((ip, g));
        }
        foreach (var (page, g) in aliases)
        {
            HiddenPages.Add(page);
            // The alias page code leads to the representative page code, which OpenDetailPrefix
            // applies.
            Redirect[page.PageCode] = g.RepPageCode;
            if (!hiddenTitles.TryGetValue(g, out var set)) hiddenTitles[g] = set = new HashSet<string>();
            set.Add(page.TextCacheTitle);
        }
        foreach (var (g, rep) in repPage)
        {
            if (!hiddenTitles.TryGetValue(g, out var set)) continue;
            set.Remove(rep.TextCacheTitle); // свой из списка уже в строке
            // Both strings are kept so that Apply can switch back and forth; families with no
            // alias pages get no entry.
            SearchText[rep] = (rep.TextCacheAll, rep.TextCacheAll + (set.Count == 0 ? "" : " " + string.Join(" ", set)));
        }

        // при пустом запросе видны страницы стаков игры и прочие страницы, кроме рецептов блюд
        EmptyView.Clear();
        // Built once in the order of allPages; FilterItemsPrefix filters it by category.
        foreach (var page in allPages)
            if (page is GuiHandbookPage pg && !HiddenPages.Contains(pg) && !pg.IsDuplicate &&
                !(page is GuiHandbookItemStackPage ip2 ? ip2.Stack?.Collectible?.Code?.Domain != "game" : page is GuiHandbookMealRecipePage))
                EmptyView.Add(pg);

        _pagesReady = true;
    }

    private static void Apply()
    {
        if (!EnsureStacks()) return;
        EnsurePages();
        // EnsureStacks has to run before EnsurePages, because pages are matched against the
        // families it builds.
        _capi.ObjectCache["handbookallstacks"] = _enabled ? _compact : _full;
        // The search text is written again on every call, so switching the mode off brings back
        // each page's original text.
        foreach (var (page, t) in SearchText) page.TextCacheAll = _enabled ? t.compact : t.all;
    }

    private static void OnToggle(bool on)
    {
        _enabled = on;
        _capi.Settings.Bool.Set(SettingKey, on);
        Apply();
        // The list is filtered again and the placeholder updated so the change shows at once while
        // the dialog is open.
        Dialog?.FilterItems();
        SetPlaceholder(Dialog);
    }

    // В компактном режиме при пустом запросе список собирается из EmptyView по текущей категории,
    // после чего пересчитываются высота списка и полоса прокрутки.
    private static bool FilterItemsPrefix(GuiDialogHandbook __instance)
    {
        // Takes over only for an empty query in compact mode once the pages are ready; in every
        // other case the original FilterItems runs.
        if (!_enabled || !_pagesReady || !string.IsNullOrEmpty((string)SearchTextField.GetValue(__instance))) return true;

        var shown = (List<IFlatListItem>)ShownField.GetValue(__instance);
        shown.Clear();
        string cat = __instance.currentCatgoryCode;
        foreach (var page in EmptyView)
            if (cat == null || page.CategoryCode == cat) shown.Add(page);

        var overview = (GuiComposer)OverviewField.GetValue(__instance);
        var stacklist = overview.GetFlatList("stacklist");
        // The list height and the scrollbar are recalculated here because the original method,
        // which would do this, is skipped.
        stacklist.CalcTotalHeight();
        overview.GetScrollbar("scrollbar").SetHeights((float)(double)ListHeightField.GetValue(__instance), (float)stacklist.insideBounds.fixedHeight);
        return false;
    }

    private static void InitOverviewPostfix(GuiDialogHandbook __instance) => SetPlaceholder(__instance);

    // Подсказка в поле поиска: своя в компактном режиме, иначе обычная «Search...».
    private static void SetPlaceholder(GuiDialogHandbook dialog)
    {
        var overview = dialog == null ? null : (GuiComposer)OverviewField.GetValue(dialog);
        overview?.GetTextInput("searchField")?.SetPlaceHolderText(_enabled ? Lang.Get("lhbalancesync:handbook-search-compact") : Lang.Get("Search..."));
    }

    // В компактном режиме страницы скрытых вариантов считаются дубликатами.
    private static void IsDuplicatePostfix(GuiHandbookItemStackPage __instance, ref bool __result)
    {
        // Only changes false to true; pages that are already duplicates stay duplicates in both
        // modes.
        if (_enabled && !__result && HiddenPages.Contains(__instance)) __result = true;
    }

    // Открытие страницы скрытого варианта уводится на страницу представителя,
    // кроме открытия именно этого варианта через OpenExact.
    private static void OpenDetailPrefix(ref string pageCode)
    {
        // While _openExact is set, the requested variant's own page opens instead of the
        // representative's page.
        if (_enabled && !_openExact && pageCode != null && Redirect.TryGetValue(pageCode, out string rep)) pageCode = rep;
    }

    private static bool _openExact;

    private static void OpenExact(ActionConsumable<string> openDetailPageFor, ItemStack stack)
    {
        try
        {
            // The finally block clears the flag even if opening the page throws, so later
            // redirects keep working.
            _openExact = true;
            openDetailPageFor(GuiHandbookItemStackPage.PageCodeForStack(stack));
        }
        finally { _openExact = false; }
    }

    // при открытии справочника применяется текущий режим
    private static void OnGuiOpenedPrefix() => Apply();

    // блок вариантов в конце описания стака из семейства; клик по иконке открывает именно этот вариант
    private static void GetHandbookInfoPostfix(ItemSlot inSlot, ICoreClientAPI capi, ActionConsumable<string> openDetailPageFor, ref RichTextComponentBase[] __result)
    {
        var stack = inSlot?.Itemstack;
        if (!_enabled || stack?.Collectible == null || __result == null) return;
        // Stacks whose collectible is outside a family of two or more get no variant block.
        if (!GroupByCollectible.TryGetValue(stack.Collectible, out var g) || g.Members.Count < 2) return;

        var list = __result.ToList();
        list.Add(new ClearFloatTextComponent(capi, 14f));
        list.Add(new RichTextComponent(capi, Lang.Get("lhbalancesync:handbook-variants", g.Members.Count) + "\n", CairoFont.WhiteSmallText().WithWeight(FontWeight.Bold)));
        list.Add(new RichTextComponent(capi, Lang.Get("lhbalancesync:handbook-variants-hint") + "\n", CairoFont.WhiteDetailText()));
        // The representative comes first in the icons because it was the first member added.
        foreach (var member in g.Members.Take(MaxVariantIcons))
            list.Add(new ItemstackTextComponent(capi, member, 40, 2, EnumFloat.Left, openDetailPageFor == null ? null : cs => OpenExact(openDetailPageFor, cs)));
        // For example, 70 members show 64 icons and then a line reporting 6 more.
        if (g.Members.Count > MaxVariantIcons)
        {
            list.Add(new ClearFloatTextComponent(capi, 4f));
            list.Add(new RichTextComponent(capi, Lang.Get("lhbalancesync:handbook-variants-more", g.Members.Count - MaxVariantIcons) + "\n", CairoFont.WhiteDetailText()));
        }
        __result = list.ToArray();
    }

    // Стак из семейства подменяется представителем, и каждая страница попадает в список не больше одного раза;
    // родной метод не вызывается.
    private static bool AddToListUniquelyPrefix(List<ItemStack> list, ref ItemStack entry)
    {
        // In full mode or for null input the original method runs.
        if (!_enabled || entry?.Collectible == null || list == null) return true;

        string page;
        // Family members are replaced by the representative, so a family appears in the list once,
        // under the representative's page code.
        if (GroupByCollectible.TryGetValue(entry.Collectible, out var g) && g.Members.Count > 1) { entry = g.Rep; page = g.RepPageCode; }
        else page = GuiHandbookItemStackPage.PageCodeForStack(entry);
        // The stack is added only when its page code is new for this list.
        if (SeenInList.GetValue(list, _ => new HashSet<string>()).Add(page)) list.Add(entry);
        return false;
    }

    // переключатель компактного режима с подписью и подсказкой на «Обзоре» справочника
    private static void ComposePrefix(GuiComposer __instance)
    {
        // Acts only on the overview composer before it is composed and only if the switch is not
        // there yet.
        if (__instance.Composed || __instance.DialogName != "handbook-overview" || __instance.GetElement(SwitchKey) != null) return;
        // Fixed offsets place the switch, its label and its hover area next to each other.
        double x = GuiStyle.ElementToDialogPadding + 312;
        __instance.AddSwitch(OnToggle, ElementBounds.Fixed(x, 48, 24, 24), SwitchKey, 24, 4);
        __instance.AddStaticText(Lang.Get("lhbalancesync:handbook-compact"), CairoFont.WhiteSmallText(), ElementBounds.Fixed(x + 30, 50, 150, 24));
        __instance.AddHoverText(Lang.Get("lhbalancesync:handbook-compact-hint"), CairoFont.WhiteDetailText(), 320, ElementBounds.Fixed(x, 46, 180, 28));
        // The switch shows the mode that was saved or last set.
        __instance.GetSwitch(SwitchKey).On = _enabled;
    }

    /// <summary>
    /// Members include Rep, and RepPageCode is set only for families with at least two members.
    /// </summary>
    private class VariantGroup
    {
        public ItemStack Rep;
        public string RepPageCode;
        public readonly List<ItemStack> Members = new();
    }
}
