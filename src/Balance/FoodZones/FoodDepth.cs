/*
 * Builds a table of processing steps for game items by turning every recipe system and item
 * property into routes. A route is an output code plus ingredient slots, and each slot lists
 * alternative input codes. Build runs the collectors to fill Routes, Meals and Raw, then relaxes
 * depths until the cheapest route per output is stable, and then records each chosen route's step
 * weight and sub-ingredients in a FoodSteps table. Recipe systems from other mods are reached by
 * reflection through member names, so a missing member yields null and the entry is skipped.
 */
using System.Collections;
using System.Reflection;
using System.Text.RegularExpressions;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace IxdeTo.Balance.FoodZones;

/// <summary>
/// Generic recipe/world depth solver. It discovers API/content recipe systems,
/// collectible properties, raw-source drops and registered meal recipes,
/// then solves the route graph.
/// </summary>
public class FoodDepth
{
    /// <summary>
    /// Route kind names; they also serve as keys into the weights dictionary.
    /// </summary>
    public const string Grid = "grid", Barrel = "barrel", CookingPot = "cookingpot",
        MixingBowl = "mixingbowl", Kneading = "kneading", Simmering = "simmering",
        Oven = "oven", Fire = "fire", Time = "time", Press = "press", Quern = "quern",
        Pulverizer = "pulverizer", Distill = "distill";
    /// <summary>
    /// Heat kinds applied in a chain count as one step; see StepWeight.
    /// </summary>
    private static readonly HashSet<string> Heat = new() { Oven, Fire };
    /// <summary>
    /// Items from these domains count as food in IsFoodish even without nutrition data.
    /// </summary>
    private static readonly string[] FoodDomains = { "expandedfoods", "efmealsmodule", "efchefstricks", "aculinaryartillery" };

    private readonly IWorldAccessor world;
    private readonly ICoreAPI api;
    private readonly Dictionary<string, double> weights;
    public List<Route> Routes { get; } = new();
    /// <summary>
    /// Recipes whose output does not resolve to a fixed stack, keyed by recipe code and keeping all
    /// slots, optional ones included.
    /// </summary>
    public Dictionary<string, (string Kind, List<Slot> Slots)> Meals { get; } = new();
    public List<string> Problems { get; } = new();
    /// <summary>
    /// Cheapest known cost per route output; Best holds the route that achieved it.
    /// </summary>
    public Dictionary<string, double> Depth { get; private set; } = new();
    public Dictionary<string, Route> Best { get; } = new();
    public HashSet<string> Raw { get; } = new();

    /// <summary>
    /// Wildcard match results, keyed by item class, pattern and allowed variants, so repeated
    /// patterns across recipes are expanded once.
    /// </summary>
    private readonly Dictionary<string, List<string>> matchCache = new();
    private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    private FoodDepth(ICoreAPI api, Dictionary<string, double> weights) { this.api = api; world = api.World; this.weights = weights; }

    public sealed record Slot(List<string> Alts, int Min, int Max);
    public sealed record Route(string Output, string Kind, List<Slot> Slots, string Source);

    public static FoodDepth Build(ICoreAPI api, Dictionary<string, double> weights)
    {
        var d = new FoodDepth(api, weights);
        // Collectibles are grouped by domain so that wildcard matching only scans the pattern's
        // domain; codeless entries are dropped.
        d.byDomain = d.world.Collectibles.Where(c => c?.Code != null).GroupBy(c => c.Code.Domain).ToDictionary(g => g.Key, g => g.ToList());
        // Order matters: every route must be collected and Raw filled before Solve, because
        // Solve's starting depths read Raw, and BuildTable reads Best.
        d.CollectGrid(); d.CollectBarrel(); d.CollectCooking(); d.CollectAca(); d.CollectProperties(); d.CollectRaw(); d.Solve(); d.BuildTable();
        // The lookup aids are only needed while collecting, so they are emptied once the build is
        // done.
        d.byDomain = new(); d.matchCache.Clear();
        return d;
    }

    /// <summary>
    /// A kind with no configured weight costs 1.0.
    /// </summary>
    public double Weight(string kind) => weights.TryGetValue(kind, out var w) ? w : 1.0;

    private void CollectGrid()
    {
        foreach (var r in world.GridRecipes)
        {
            var o = Code(r.Output?.ResolvedItemStack); if (o is null) continue;
            // Tools and ingredients that are not consumed add no cost; every kept ingredient
            // becomes a single-quantity slot.
            Routes.Add(new(o, Grid, (r.ResolvedIngredients ?? Array.Empty<CraftingRecipeIngredient>()).Where(i => i is not null && !i.IsTool && i.Consume)
                .Select(i => new Slot(Match(i), 1, 1)).ToList(), r.Name?.ToString() ?? ""));
        }
    }

    private void CollectBarrel()
    {
        foreach (var r in Registry("Vintagestory.GameContent.RecipeRegistrySystem", "BarrelRecipes"))
        {
            var o = Code(Get(Get(r, "Output"), "ResolvedItemstack") as ItemStack); if (o is null) continue;
            Routes.Add(new(o, Barrel, ((IEnumerable)Get(r, "Ingredients") ?? Array.Empty<object>()).Cast<object>()
                .Select(i => new Slot(Match(i), 1, 1)).ToList(), Get(r, "Code")?.ToString() ?? ""));
        }
    }

    private void CollectCooking()
    {
        foreach (var r in Registry("Vintagestory.GameContent.RecipeRegistrySystem", "CookingRecipes")) AddCookingRecipe(r, CookingPot);
    }

    private void CollectAca()
    {
        if (api.ModLoader.GetModSystem("ACulinaryArtillery.ACARecipeRegistrySystem") is null) return;
        foreach (var r in Registry("ACulinaryArtillery.ACARecipeRegistrySystem", "MixingRecipes")) AddCookingRecipe(r, MixingBowl);
        foreach (var r in Registry("ACulinaryArtillery.ACARecipeRegistrySystem", "DoughRecipes"))
        {
            var o = Code(Get(Get(r, "Output"), "ResolvedItemstack") as ItemStack); if (o is null) continue;
            // Each dough ingredient lists several inputs; their matches are merged and
            // deduplicated into one slot of alternatives.
            Routes.Add(new(o, Kneading, ((IEnumerable)Get(r, "Ingredients") ?? Array.Empty<object>()).Cast<object>()
                .Select(ing => new Slot(((IEnumerable)Get(ing, "Inputs") ?? Array.Empty<object>()).Cast<object>()
                    .SelectMany(Match).Distinct().ToList(), 1, 1)).ToList(), Get(r, "Code")?.ToString() ?? ""));
        }
        foreach (var r in Registry("ACulinaryArtillery.ACARecipeRegistrySystem", "SimmerRecipes"))
        {
            var o = Code(Get(Get(Get(r, "Simmering"), "SmeltedStack"), "ResolvedItemstack") as ItemStack); if (o is null) continue;
            Routes.Add(new(o, Simmering, ((IEnumerable)Get(r, "Ingredients") ?? Array.Empty<object>()).Cast<object>()
                .Select(i => new Slot(Match(i), 1, 1)).ToList(), Get(r, "Code")?.ToString() ?? ""));
        }
    }

    private void AddCookingRecipe(object r, string kind)
    {
        var slots = new List<Slot>();
        // Missing MinQuantity or MaxQuantity defaults to 1.
        foreach (var ing in ((IEnumerable)Get(r, "Ingredients") ?? Array.Empty<object>()).Cast<object>())
        {
            var alts = ((IEnumerable)Get(ing, "ValidStacks") ?? Array.Empty<object>()).Cast<object>().SelectMany(Match).Distinct().ToList();
            slots.Add(new(alts, Convert.ToInt32(Get(ing, "MinQuantity") ?? 1), Convert.ToInt32(Get(ing, "MaxQuantity") ?? 1)));
        }
        var name = Get(r, "Code")?.ToString() ?? "?";
        var output = Code(Get(Get(r, "CooksInto"), "ResolvedItemstack") as ItemStack);
        // Recipes with a fixed output become routes without their optional slots (Min 0). Other
        // recipes become meals, and the first recipe with a given code wins.
        if (output is not null)
            Routes.Add(new(output, kind, slots.Where(s => s.Min > 0).ToList(), name));
        else Meals.TryAdd(name, (kind, slots));
    }

    private void CollectProperties()
    {
        foreach (var c in world.Collectibles)
        {
            if (c?.Code is null) continue;
            var input = c.Code.ToString();
            // Every property of this collectible gives a one-input route that shares this single
            // slot, with the input code as its source.
            var one = new List<Slot> { new(new() { input }, 1, 1) };
            void AddRoute(string? output, string kind)
            {
                // A result equal to the input would give a self-loop, so it is skipped.
                if (output is not null && output != input) Routes.Add(new(output, kind, one, input));
            }
            AddRoute(Code(c.CombustibleProps?.SmeltedStack?.ResolvedItemstack), Fire);
            AddRoute(Code(c.GrindingProps?.GroundStack?.ResolvedItemstack), Quern);
            AddRoute(Code(c.CrushingProps?.CrushedStack?.ResolvedItemstack), Pulverizer);
            foreach (var p in c.TransitionableProps ?? Array.Empty<TransitionableProperties>())
                if (p.Type != EnumTransitionType.Perish) AddRoute(Code(p.TransitionedStack?.ResolvedItemstack), Time);

            var a = c.Attributes;
            if (a is not null)
            {
                var bake = a["bakingProperties"];
                // A result code without a domain is placed in this collectible's domain.
                if (bake.Exists) { var r = bake["resultCode"].AsString(null); if (r is not null) AddRoute((r.Contains(':') ? new AssetLocation(r) : new AssetLocation(c.Code.Domain, r)).ToString(), Oven); }
                var pressedCode = a["juiceableProperties"]["pressedStack"]["code"].AsString(null);
                // Pressed and liquid codes are parsed as written, so a bare code takes
                // AssetLocation's default domain.
                if (pressedCode is not null) AddRoute(new AssetLocation(pressedCode).ToString(), Press);
                var liquidCode = a["juiceableProperties"]["liquidStack"]["code"].AsString(null);
                if (liquidCode is not null) AddRoute(new AssetLocation(liquidCode).ToString(), Press);
                var distilled = a["distillationProps"]["distilledStack"]["code"].AsString(null);
                if (distilled is not null) AddRoute((distilled.Contains(':') ? new AssetLocation(distilled) : new AssetLocation(c.Code.Domain, distilled)).ToString(), Distill);
            }
        }
    }

    /// <summary>
    /// Anything a block or entity drops, plus water portions, counts as a base ingredient with
    /// depth 0.
    /// </summary>
    private void CollectRaw()
    {
        foreach (var b in world.Blocks) foreach (var d in b?.Drops ?? Array.Empty<BlockDropItemStack>()) { var c = Code(d?.ResolvedItemstack); if (c is not null) Raw.Add(c); }
        foreach (var e in world.EntityTypes) foreach (var d in e?.Drops ?? Array.Empty<BlockDropItemStack>()) { var c = Code(d?.ResolvedItemstack); if (c is not null) Raw.Add(c); }
        foreach (var c in world.Collectibles)
            if (c?.Code is not null && c.Code.Path.StartsWith("waterportion")) Raw.Add(c.Code.ToString());
    }

    /// <summary>
    /// Raw codes and codes that no route produces both cost 0; outputs not yet reached return
    /// infinity from Depth.
    /// </summary>
    private double D(string code) => Raw.Contains(code) ? 0.0 : Depth.TryGetValue(code, out var d) ? d : 0.0;

    /// <summary>
    /// Each slot uses its cheapest alternative. Costs are keyed by the chosen code, so an
    /// ingredient filling two slots is counted once. Example: weight 1 with slots flour(1),
    /// water(raw 0) and flour again gives 1 + 1 + 0 = 2. A slot where every alternative is still
    /// infinite leaves best null and makes the route unusable.
    /// </summary>
    private double Cost(Route r)
    {
        var shared = new Dictionary<string, double>();
        foreach (var s in r.Slots)
        {
            if (s.Alts.Count == 0) continue;
            string? best = null; var bestCost = double.PositiveInfinity;
            foreach (var a in s.Alts) { var c = D(a); if (c < bestCost) { bestCost = c; best = a; } }
            if (best is null) return double.PositiveInfinity;
            shared[best] = bestCost;
        }
        return StepWeight(r) + shared.Values.Sum();
    }

    private double StepWeight(Route r)
    {
        // Heating a single fixed input whose own best route was also heating costs nothing, so
        // fire followed by oven counts as one step. The result depends on Best at the moment of
        // the call.
        if (Heat.Contains(r.Kind) && r.Slots.Count == 1 && r.Slots[0].Alts.Count == 1 &&
            Best.TryGetValue(r.Slots[0].Alts[0], out var prev) && Heat.Contains(prev.Kind)) return 0;
        return Weight(r.Kind);
    }

    private void Solve()
    {
        // Only route outputs get entries: raw ones start at 0, the rest at infinity until some
        // route reaches them.
        Depth = Routes.Select(r => r.Output).Distinct().ToDictionary(c => c, c => Raw.Contains(c) ? 0.0 : double.PositiveInfinity);
        // Bellman-Ford style relaxation; the round cap ends the loop even if zero-weight chains
        // keep changing.
        for (var round = 0; round < 200; round++)
        {
            bool changed = false;
            foreach (var r in Routes)
            {
                // Raw outputs stay at 0 and never get a Best route.
                if (Raw.Contains(r.Output)) continue;
                var cost = Cost(r);
                // Only a gain above 1e-9 counts, so floating-point noise cannot keep rounds
                // running.
                if (cost < Depth[r.Output] - 1e-9) { Depth[r.Output] = cost; Best[r.Output] = r; changed = true; }
            }
            if (!changed) break;
        }
    }

    public FoodSteps? Table { get; private set; }

    private void BuildTable()
    {
        var table = new Dictionary<string, (double W, string[] Kids)>();
        foreach (var (code, r) in Best)
        {
            if (Raw.Contains(code)) continue;
            // The sub-ingredients are the cheapest alternative in each slot (on ties, the first
            // listed), kept only if they have a route of their own and are not raw.
            var kids = r.Slots.Where(s => s.Alts.Count > 0)
                .Select(s => s.Alts.MinBy(D)!).Where(c => Best.ContainsKey(c) && !Raw.Contains(c)).Distinct().ToArray();
            table[code] = (StepWeight(r), kids);
        }
        var meals = Meals.ToDictionary(m => m.Key, m => m.Value.Kind);
        // The weights are copied, so later edits to the caller's dictionary do not reach the
        // table.
        Table = new FoodSteps(table, meals, new Dictionary<string, double>(weights));
    }

    /// <summary>
    /// Table is set by Build, so this is only valid on an instance Build returned.
    /// </summary>
    public double Tree(string code) => Table!.Tree(code);

    /// <summary>
    /// Roots are food items plus the direct inputs of routes that make them, plus every meal
    /// ingredient alternative.
    /// </summary>
    public IEnumerable<string> FoodRoots()
    {
        var roots = new HashSet<string>();
        foreach (var c in world.Collectibles)
        {
            if (c?.Code is null || !IsFoodish(c)) continue;
            roots.Add(c.Code.ToString());
        }
        foreach (var r in Routes)
            if (roots.Contains(r.Output))
                foreach (var slot in r.Slots) roots.UnionWith(slot.Alts);
        foreach (var (_, slots) in Meals.Values)
            foreach (var s in slots) roots.UnionWith(s.Alts);
        return roots;
    }

    /// <summary>Food is recognised by nutrition properties, by a known food
    /// content domain, or by nutrition attributes.</summary>
    private static bool IsFoodish(CollectibleObject c)
    {
        return c.NutritionProps is not null || FoodDomains.Contains(c.Code.Domain) ||
            c.Attributes is { } a && (a["nutritionPropsWhenInMeal"].Exists || a["expandedNutritionProps"].Exists ||
                a["expandedNutritionPropsByType"].Exists || a["waterTightContainerProps"]["nutritionPropsPerLitre"].Exists);
    }

    private IEnumerable<object> Registry(string systemType, string field)
    {
        // A missing system or member adds a problem entry and yields nothing, so collection goes
        // on with the other sources.
        var system = api.ModLoader.GetModSystem(systemType); if (system is null) { Problems.Add("нет системы " + systemType); return Array.Empty<object>(); }
        if (Get(system, field) is not IEnumerable entries) { Problems.Add("нет " + systemType + "." + field); return Array.Empty<object>(); }
        // Entries without a bool Enabled are kept; only an explicit false drops them.
        return entries.Cast<object>().Where(r => Get(r, "Enabled") is not bool b || b).ToList();
    }

    private Dictionary<string, List<CollectibleObject>> byDomain = new();

    private List<string> Match(object ing)
    {
        // The casing of the stack member differs between recipe types, so both spellings are
        // tried.
        var resolved = (Get(ing, "ResolvedItemStack") ?? Get(ing, "ResolvedItemstack")) as ItemStack;
        // Without a code pattern, or with a match-all one, only the already resolved stack is
        // used, if any.
        if (Get(ing, "Code") is not AssetLocation allowed || allowed.ToString() == "*:*")
            return resolved is null ? new() : new() { Code(resolved)! };
        string text = allowed.ToString();
        // A plain code is returned as written, without checking that it exists.
        if (!text.Contains('*') && !text.Contains('{') && !text.StartsWith('@') && !allowed.Path.StartsWith("@"))
            return new() { text };

        // Ingredients without a Type are matched as items.
        EnumItemClass type = Get(ing, "Type") is EnumItemClass typ ? typ : EnumItemClass.Item;
        var variants = Get(ing, "AllowedVariants") as string[];
        string key = $"{type}|{text}|{(variants is null ? "" : string.Join(",", variants))}";
        if (matchCache.TryGetValue(key, out var cached)) return cached;

        // The literal part before the first wildcard or group narrows the candidates; for
        // "flour-*" the prefix is "flour-".
        int cut = allowed.Path.IndexOfAny(new[] { '*', '{', '@', '(' });
        string prefix = cut >= 0 ? allowed.Path[..cut] : allowed.Path;
        IEnumerable<CollectibleObject> pool = allowed.Domain != "*"
            ? byDomain.GetValueOrDefault(allowed.Domain) ?? new List<CollectibleObject>()
            : byDomain.Values.SelectMany(x => x);
        var found = new List<string>();
        foreach (var t in pool)
            if (t.ItemClass == type && t.Code.Path.StartsWith(prefix))
            {
                bool ok;
                // The ingredient's own check is preferred because it applies its full rules; if it
                // throws, plain wildcard matching decides instead.
                try { ok = ing is IRecipeIngredientBase rii ? rii.SatisfiesAsIngredient(new ItemStack(t, 1), false) : WildcardUtil.Match(allowed, t.Code, variants); }
                catch { ok = WildcardUtil.Match(allowed, t.Code, variants); }
                if (ok) found.Add(t.Code.ToString());
            }
        matchCache[key] = found; return found;
    }

    private static object? Get(object? o, string name)
    {
        if (o is null) return null;
        // Public or non-public instance property first, then field; a null object or missing
        // member gives null.
        var t = o.GetType(); var p = t.GetProperty(name, Any);
        return p != null ? p.GetValue(o) : t.GetField(name, Any)?.GetValue(o);
    }

    /// <summary>
    /// Full "domain:path" code, or null when the stack or its collectible is missing.
    /// </summary>
    private static string? Code(ItemStack? s) => s?.Collectible?.Code?.ToString();
}
