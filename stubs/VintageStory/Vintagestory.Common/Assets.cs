// Stand-in for the game's asset loading of block and item types: every mod's JSON patches are applied
// to the type files (add, addmerge, addeach, replace, remove; dependsOn and side honoured), then each
// blocktypes/ and itemtypes/ file becomes one block or item per variant, with its class, entity class,
// behaviours, attributes, durability and crushing properties (a "...ByType" property picks its first key
// matching the code); a block drops its "drops" list (a code without domain is in the file's domain), or else itself.
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;

namespace Vintagestory.Common;

/// <summary>
/// TypeLoader.Load puts the type files and the colour map file into one dictionary keyed by
/// "domain:path". It applies each patch, in asset order, to those parsed trees and hands the
/// patched colour maps to the client. It then adds one block or item per variant to the world's
/// lists. Last, it resolves every block drop whose stack is still unset, looking it up by code
/// among the blocks or items just built.
/// </summary>
public static class TypeLoader
{
    public static readonly List<System.Reflection.Assembly> Assemblies = [typeof(TypeLoader).Assembly];

    public static void Load(CoreAPIBase api, AssetManager assets)
    {
        var files = new Dictionary<string, JToken>();
        foreach (string kind in new[] { "blocktypes/", "itemtypes/" })
        {
            foreach (var (location, text) in assets.All(kind)) files[location] = JToken.Parse(text);
        }
        foreach (var (location, text) in assets.All(ColorMapLoader.File)) files[location] = JToken.Parse(text);
        foreach (var (_, text) in assets.All("patches/"))
        {
            foreach (JObject patch in JArray.Parse(text).Cast<JObject>())
            {
                if (patch["enabled"]?.Value<bool>() == false) continue;
                if (patch["side"] is JValue side && !string.Equals((string)side, api.Side.ToString(), StringComparison.OrdinalIgnoreCase)) continue;
                if (patch["dependsOn"] is JArray depends && depends.Any(dep => api.ModLoader.IsModEnabled((string)dep["modid"]) == (dep["invert"]?.Value<bool>() ?? false))) continue;
                string file = new AssetLocation((string)patch["file"]).ToString();
                if (!files.TryGetValue(file, out JToken target)) continue;
                files[file] = Apply(target, (string)patch["op"], (string)patch["path"], patch["value"]);
            }
        }
        // The patched colour maps are the client's, not types.
        if (files.Remove("game:" + ColorMapLoader.File, out JToken colorMaps) && api.World is Vintagestory.Client.NoObf.ClientMain client) ColorMapLoader.Load(client, colorMaps, assets);
        foreach (var (file, json) in files)
        {
            var domain = new AssetLocation(file).Domain;
            foreach (JObject type in json is JArray many ? many.Cast<JObject>() : [(JObject)json])
            {
                foreach (var variant in Variants(type))
                {
                    string code = string.Join("-", variant.Values.Prepend((string)type["code"]));
                    JObject resolved = Resolve(type, code);
                    if (file.Contains(":blocktypes/")) api.World.Blocks.Add(Build(api, resolved, MakeBlock(api, resolved), domain, code, variant));
                    else api.World.Items.Add(Build(api, resolved, (Item)Activator.CreateInstance(ClassType(api.ItemClasses, (string)resolved["class"], typeof(Item))), domain, code, variant));
                }
            }
        }
        foreach (BlockDropItemStack drop in api.World.Blocks.SelectMany(block => block.Drops ?? []).Where(drop => drop.ResolvedItemstack == null))
        {
            CollectibleObject dropped = drop.Type == EnumItemClass.Block ? api.World.GetBlock(drop.Code) : api.World.GetItem(drop.Code);
            if (dropped != null) drop.ResolvedItemstack = new ItemStack(dropped);
        }
    }

    public static Type ClassType(Dictionary<string, Type> registry, string name, Type fallback = null)
    {
        if (name == null) return fallback;
        if (registry.TryGetValue(name, out Type type)) return type;
        // A name that is not registered is also looked up among the exported types of Assemblies,
        // by short or full name; in the game, the class registries alone decide.
        return Assemblies.SelectMany(assembly => assembly.GetExportedTypes()).FirstOrDefault(type => type.Name == name || type.FullName == name) ?? fallback;
    }

    private static Block MakeBlock(CoreAPIBase api, JObject json)
    {
        var block = (Block)Activator.CreateInstance(ClassType(api.BlockClasses, (string)json["class"], typeof(Block)));
        block.EntityClass = (string)json["entityClass"];
        block.BlockEntityBehaviors = (json["entityBehaviors"] as JArray ?? [])
            .Select(behavior => new BlockEntityBehaviorType { Name = (string)behavior["name"], properties = new JsonObject(behavior["properties"]) }).ToArray();
        block.BlockBehaviors = (json["behaviors"] as JArray ?? []).Select(behavior => NewBehavior(api.BlockBehaviorClasses, behavior, block)).OfType<BlockBehavior>().ToArray();
        return block;
    }

    // A behaviour of the class registered under its name, initialized with its properties; null when none is.
    private static CollectibleBehavior NewBehavior(Dictionary<string, Type> registry, JToken behavior, CollectibleObject owner)
    {
        if (!registry.TryGetValue((string)behavior["name"], out Type type)) return null;
        var instance = (CollectibleBehavior)Activator.CreateInstance(type, owner);
        instance.Initialize(new JsonObject(behavior["properties"]));
        return instance;
    }

    private static T Build<T>(CoreAPIBase api, JObject json, T collectible, string domain, string code, Dictionary<string, string> variant) where T : CollectibleObject
    {
        collectible.Code = new AssetLocation(domain, code);
        foreach (var (group, state) in variant) collectible.Variant[group] = state;
        collectible.Attributes = json["attributes"] is JToken attributes ? new JsonObject(attributes) : null;
        collectible.Durability = json["durability"]?.Value<int>() ?? 0;
        if (json["tool"] is JValue tool) collectible.Tool = Enum.Parse<EnumTool>((string)tool, true);
        collectible.CrushingProps = json["crushingProps"]?.ToObject<CrushingProperties>();
        if (collectible is Block block)
        {
            block.Drops = json["drops"] is JArray drops
                ? drops.Select(drop => new BlockDropItemStack
                {
                    Type = Enum.Parse<EnumItemClass>((string)drop["type"] ?? "block", true),
                    Code = ((string)drop["code"]).Contains(':') ? new AssetLocation((string)drop["code"]) : new AssetLocation(domain, (string)drop["code"]),
                }).ToArray()
                : [new BlockDropItemStack { Type = EnumItemClass.Block, Code = block.Code, ResolvedItemstack = new ItemStack(block) }];
        }
        var behaviors = (collectible as Block)?.BlockBehaviors.Cast<CollectibleBehavior>().ToList() ?? [];
        foreach (JToken behavior in json["behaviors"] as JArray ?? [])
        {
            if (collectible is Block && api.BlockBehaviorClasses.ContainsKey((string)behavior["name"])) continue;
            if (NewBehavior(api.CollectibleBehaviorClasses, behavior, collectible) is { } instance) behaviors.Add(instance);
        }
        collectible.CollectibleBehaviors = behaviors.ToArray();
        return collectible;
    }

    // Every combination of the variant groups' states, in the groups' order.
    private static IEnumerable<Dictionary<string, string>> Variants(JObject type)
    {
        IEnumerable<Dictionary<string, string>> variants = [new Dictionary<string, string>()];
        // Every group is multiplied with the others; the game's other combine modes and its
        // allowedVariants and skipVariants filters are not read here.
        foreach (JToken group in type["variantgroups"] as JArray ?? [])
        {
            variants = variants.SelectMany(variant => group["states"].Select(state => new Dictionary<string, string>(variant) { [(string)group["code"]] = (string)state })).ToList();
        }
        return variants;
    }

    private static JObject Resolve(JObject type, string code)
    {
        var resolved = (JObject)type.DeepClone();
        foreach (JProperty property in type.Properties().Where(property => property.Name.EndsWith("ByType")))
        {
            resolved.Remove(property.Name);
            var match = ((JObject)property.Value).Properties().FirstOrDefault(entry => Matches(entry.Name, code));
            if (match != null) resolved[property.Name[..^6]] = match.Value.DeepClone();
        }
        return resolved;
    }

    private static bool Matches(string wildcard, string code)
    {
        string path = wildcard.Contains(':') ? wildcard[(wildcard.IndexOf(':') + 1)..] : wildcard;
        // Only * is a wildcard here; a key starting with @, which the game reads as a regular
        // expression, is matched literally.
        return Regex.IsMatch(code, "^" + Regex.Escape(path).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
    }

    // A JSON pointer path ("/behaviors/-" appends to an array); the parent must exist, as in JSON patch.
    private static JToken Apply(JToken root, string op, string path, JToken value)
    {
        string[] parts = path.Trim('/').Split('/').Select(part => part.Replace("~1", "/").Replace("~0", "~")).ToArray();
        JToken parent = root;
        foreach (string part in parts[..^1]) parent = parent is JArray array ? array[int.Parse(part)] : parent[part];
        string last = parts[^1];
        JToken current = parent is JArray list ? (last == "-" ? null : list[int.Parse(last)]) : parent[last];
        // Only remove, addmerge and addeach have cases; the game's move and copy ops fall through
        // to the add path below and write value instead of taking it from a source path.
        switch (op.ToLowerInvariant())
        {
            case "remove":
                current?.Remove();
                return root;
            case "addmerge" when current is JArray items && value is JArray more:
                foreach (JToken item in more) items.Add(item.DeepClone());
                return root;
            case "addmerge" when current is JObject obj && value is JObject fields:
                obj.Merge(fields);
                return root;
            case "addeach" when parent[last] is JArray each:
                foreach (JToken item in (JArray)value) each.Add(item.DeepClone());
                return root;
        }
        if (parent is JArray target)
        {
            if (last == "-") target.Add(value.DeepClone());
            else if (op == "replace") target[int.Parse(last)] = value.DeepClone();
            else target.Insert(int.Parse(last), value.DeepClone());
        }
        else parent[last] = value.DeepClone();
        return root;
    }
}
