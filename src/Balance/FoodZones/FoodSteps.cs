/*
 * Holds the food ingredient graph and measures how deep an item's ingredient tree is. Steps walks
 * a code's ancestors once and caches the reached codes with their weights. Tree sums that set, and
 * AddSteps merges it into a caller's set so shared ancestors count once. ToPacket flattens the
 * part reachable from chosen roots, and FromPacket rebuilds an equivalent instance on the
 * receiving side, together with the meal-kind and vessel-weight tables.
 */
namespace IxdeTo.Balance.FoodZones;

using System.Linq;

// Пищевой граф: у каждого кода свой вес и коды, из которых он получен. Глубина кода — веса
// всего его дерева предков; обход запоминается, циклы в графе не зацикливают его.
public class FoodSteps
{
    private readonly Dictionary<string, (double Weight, string[] Children)> nodes;
    private readonly Dictionary<string, string> mealKinds;
    private readonly Dictionary<string, double> weights;
    /// <summary>
    /// Holds the cached result of Steps for each code. Callers get these dictionaries themselves,
    /// so modifying a returned one changes the tree for every later query.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, double>> memo = new();
    // Codes on the current path that a cycle ran back into, in the order they were reached.
    private readonly List<string> cycleHits = new();

    public FoodSteps(
        Dictionary<string, (double, string[])> nodes,
        Dictionary<string, string> mealKinds,
        Dictionary<string, double> weights)
    {
        this.nodes = nodes;
        this.mealKinds = mealKinds;
        this.weights = weights;
    }

    public int Count => this.nodes.Count;

    // Вес посуды; у неизвестной — 1
    public double Weight(string kind) => this.weights.TryGetValue(kind, out var w) ? w : 1;

    // Посуда рецепта; у неизвестного рецепта — горшок
    public string MealKind(string? recipeCode) =>
        recipeCode != null && this.mealKinds.TryGetValue(recipeCode, out var kind) ? kind : FoodDepth.CookingPot;

    public Dictionary<string, double> Steps(string code) => this.Steps(code, null);

    private Dictionary<string, double> Steps(string code, HashSet<string>? visiting)
    {
        if (this.memo.TryGetValue(code, out var cached))
        {
            return cached;
        }

        var result = new Dictionary<string, double>();
        if (!this.nodes.TryGetValue(code, out var node))
        {
            return this.memo[code] = result;
        }

        visiting ??= new HashSet<string>();
        // Reaching a code already on the current path means there is a cycle. The repeat
        // contributes nothing and is not cached, so the walk stops there.
        if (!visiting.Add(code))
        {
            this.cycleHits.Add(code);
            return result;
        }

        var hitsBefore = this.cycleHits.Count;

        // The result is keyed by code, so an ancestor reached along several branches counts once.
        // A (2) made of B (1) and C (1), both made of D (0.5), gives {A, B, C, D} and a tree of
        // 4.5, not 5.
        result[code] = node.Weight;
        foreach (var child in node.Children)
        {
            foreach (var pair in this.Steps(child, visiting))
            {
                result[pair.Key] = pair.Value;
            }
        }

        // Leaving the path lets a sibling branch reach this code again without it being mistaken
        // for a cycle. A tree that ran into a cycle through a code still above it misses part of
        // that cycle, so it is not cached.
        visiting.Remove(code);
        this.cycleHits.RemoveAll(hit => hit == code);
        return this.cycleHits.Count > hitsBefore ? result : this.memo[code] = result;
    }

    public void AddSteps(string code, Dictionary<string, double> into)
    {
        foreach (var pair in this.Steps(code))
        {
            into[pair.Key] = pair.Value;
        }
    }

    /// <summary>Код есть в графе.</summary>
    public bool Has(string? code) => code != null && this.nodes.ContainsKey(code);

    /// <summary>Глубина кода — сумма весов всего его дерева.</summary>
    public double Tree(string? code) => this.Steps(code!).Values.Sum();

    // Пакет: узлы, достижимые из корней, — коды, веса, число детей каждого и индексы детей подряд.
    public FoodZonesPacket ToPacket(IEnumerable<string> roots)
    {
        var index = new Dictionary<string, int>();
        var codes = new List<string>();
        var queue = new Queue<string>();
        void Add(string code)
        {
            if (this.nodes.ContainsKey(code) && index.TryAdd(code, codes.Count))
            {
                codes.Add(code);
                queue.Enqueue(code);
            }
        }

        foreach (var root in roots)
        {
            Add(root);
        }

        while (queue.Count > 0)
        {
            foreach (var child in this.nodes[queue.Dequeue()].Children)
            {
                Add(child);
            }
        }

        var childCounts = new int[codes.Count];
        var children = new List<int>();
        for (var i = 0; i < codes.Count; i++)
        {
            // Only children that got an index are kept, which drops just the codes without a node.
            // Their indices go into children back to back in node order. Roots [A], with A made of
            // [B, X] and X unknown, give Codes [A, B], ChildCounts [1, 0] and Children [1].
            var kids = this.nodes[codes[i]].Children.Where(index.ContainsKey).ToArray();
            childCounts[i] = kids.Length;
            children.AddRange(kids.Select(k => index[k]));
        }

        return new FoodZonesPacket
        {
            Codes = codes.ToArray(),
            Weights = codes.Select(c => (float)this.nodes[c].Weight).ToArray(),
            ChildCounts = childCounts,
            Children = children.ToArray(),
            MealRecipes = this.mealKinds.Keys.ToArray(),
            MealKinds = this.mealKinds.Values.ToArray(),
            WeightKinds = this.weights.Keys.ToArray(),
            WeightValues = this.weights.Values.ToArray(),
        };
    }

    /// <summary>
    /// One running cursor reads Children, so ChildCounts must list nodes in the order ToPacket
    /// wrote them. Missing count or weight arrays give nodes with no children and weight 0.
    /// </summary>
    public static FoodSteps FromPacket(FoodZonesPacket p)
    {
        var codes = p.Codes ?? Array.Empty<string>();
        var nodes = new Dictionary<string, (double, string[])>(codes.Length);
        var next = 0;
        for (var i = 0; i < codes.Length; i++)
        {
            var count = p.ChildCounts?[i] ?? 0;
            var children = new string[count];
            for (var k = 0; k < count; k++)
            {
                children[k] = codes[p.Children![next++]];
            }

            nodes[codes[i]] = (p.Weights?[i] ?? 0, children);
        }

        var mealKinds = new Dictionary<string, string>();
        for (var i = 0; i < (p.MealRecipes?.Length ?? 0); i++)
        {
            mealKinds[p.MealRecipes![i]] = p.MealKinds![i];
        }

        var weights = new Dictionary<string, double>();
        for (var i = 0; i < (p.WeightKinds?.Length ?? 0); i++)
        {
            weights[p.WeightKinds![i]] = p.WeightValues![i];
        }

        return new FoodSteps(nodes, mealKinds, weights);
    }
}
