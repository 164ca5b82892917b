// Food zones and food healing: grading by recipe depth, the saturation and thirst caps, meals, the
// client's copy, tooltips, HUD marks, delayed food healing and bandage values.
using System.Text;
using ACulinaryArtillery;
using HydrateOrDiedrate;
using HydrateOrDiedrate.HUD;
using IxdeTo.Balance.FoodZones;
using IxdeTo.Balance.Healing;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.Client.NoObf;
using Vintagestory.GameContent;

namespace IxdeTo.Tests;

public class FoodZonesTests
{
    /// <summary>
    /// Entity attribute holding food health still waiting to be healed. Player removes it before
    /// each test, the healing tests read it, and death is expected to remove it.
    /// </summary>
    private const string Pool = "lhbalancesync:foodHeal";

    /// <summary>
    /// Expected health for each bandage code, in the order AddFoods registers them. Every one is
    /// loaded with 3 health, so the last test passes only if each loaded value ends up as the one
    /// in this table.
    /// </summary>
    private static readonly (string Code, float Health)[] Bandages =
    [
        ("bandage-alcoholed", 25), ("bandage-clean", 10), ("poultice-linen-honey-sulfur", 16), ("poultice-linen-horsetail", 12),
        ("poultice-reed-honey-sulfur", 12), ("poultice-reed-horsetail", 6), ("poultice-bast-honey-sulfur", 12), ("poultice-bast-horsetail", 6),
        ("poultice-reed-bark-medicinal", 6), ("poultice-bast-bark-medicinal", 9), ("poultice-linen-bark-medicinal", 12), ("bandage-dirty", 3),
    ];

    /// <summary>
    /// AddFoods runs for both worlds, so only the server-side items are collected here. The list
    /// grows in Bandages order, which the final test relies on when it compares element by element.
    /// </summary>
    private static readonly List<Item> ServerBandages = new();

    // World content for both worlds: a food graph in the "zones" domain with a recipe of every kind,
    // liquids, a jug, meal vessels, and bandages that load with 3 health.
    internal static void AddFoods(IWorldAccessor world)
    {
        // Registers one item in the zones domain. Only a positive satiety makes it a food, so
        // grain, flour, syrup and the liquid portions carry no nutrition props of their own.
        // Passing item lets a subclass such as ItemExpandedFood take the code.
        Item I(string path, float sat = 0, EnumFoodCategory cat = EnumFoodCategory.Grain, string? attrs = null, float health = 0, Item? item = null)
        {
            item ??= new Item();
            item.Code = new AssetLocation("zones", path);
            if (sat > 0) item.NutritionProps = new() { Satiety = sat, FoodCategory = cat, Health = health };
            if (attrs != null) item.Attributes = new JsonObject(JObject.Parse(attrs));
            world.Items.Add(item);
            return item;
        }
        // Builds the attributes JSON for a liquid portion. The triple-dollar raw string keeps
        // single and double braces literal and interpolates only the triple ones. The closing
        // brace is appended outside, so more can add properties to the same object, as wine does
        // with its distillation target.
        string Liquid(float sat, string cat, float water, string more = "") =>
            $$$"""{"waterTightContainerProps":{"itemsPerLitre":100,"nutritionPropsPerLitre":{"satiety":{{{sat}}},"foodCategory":"{{{cat}}}"}},"hydration":{{{water}}}{{{more}}}""" + "}";
        // S gives a resolved output stack, C a crafting ingredient by code, P a cooking slot that
        // takes exactly one of the item, and Into a resolved cooking result.
        JsonItemStack S(Item item) => new() { Code = item.Code, ResolvedItemstack = new ItemStack(item) };
        CraftingRecipeIngredient C(Item item) => new() { Type = EnumItemClass.Item, Code = item.Code };
        CookingRecipeIngredient P(Item item) => new() { MinQuantity = 1, MaxQuantity = 1, ValidStacks = [new CookingRecipeStack { Code = item.Code }] };
        CookingRecipeStack Into(Item item) => new() { Code = item.Code, ResolvedItemstack = new ItemStack(item) };

        var grain = I("grain");
        var flour = I("flour");
        var bread = I("bread", 100);
        // Dough bakes into bread, which supplies the oven step in bread's depth.
        var dough = I("dough", attrs: """{"bakingProperties":{"resultCode":"bread"}}""");
        var juice = I("juiceportion", attrs: Liquid(200, "Fruit", 300));
        // Fruit presses into juice, the first step of the juice, wine and brandy chain. Its
        // hydration of 20 is what the thirsty-fruit test counts.
        var fruit = I("fruit", 50, EnumFoodCategory.Fruit, """{"hydration":20,"juiceableProperties":{"liquidStack":{"code":"zones:juiceportion"}}}""");
        // The extra property makes wine distil into brandy, the last step of the brandy chain.
        var wine = I("wineportion", attrs: Liquid(100, "Fruit", 100, ""","distillationProps":{"distilledStack":{"code":"brandyportion"}}"""));
        var brandy = I("brandyportion", attrs: Liquid(50, "Fruit", 50));
        var water = I("waterportion", attrs: Liquid(0, "NoNutrition", 300));
        var meat = I("meat", 80, EnumFoodCategory.Protein);
        // Cooked meat carries 4 health, the amount the healing tests expect in the heal pool.
        var cooked = I("cookedmeat", 150, EnumFoodCategory.Protein, """{"bakingProperties":{"resultCode":"roast"}}""", 4);
        I("roast", 200, EnumFoodCategory.Protein);
        // Stew's 300 satiety is what the meal test splits at the border, one serving at a time.
        var stew = I("stew", 300, EnumFoodCategory.Protein, health: 3);
        var syrup = I("syrup");
        var batter = I("batter", attrs: """{"bakingProperties":{"resultCode":"cake"}}""");
        var cake = I("cake", 200);
        var feast = I("feast", 300);
        var porridge = I("porridge", 100);
        // The sandwich has no nutrition or recipe of its own; the expanded-food test gives it
        // satiety and ingredients through stack attributes.
        I("sandwich", item: new ItemExpandedFood());
        // These are set only here because their targets must already exist. Grain grinds to flour
        // (the quern step) and raw meat cooks to cooked meat (the fire step).
        grain.GrindingProps = new() { GroundStack = S(flour) };
        meat.CombustibleProps = new() { SmeltedStack = S(cooked) };
        // Feast is the only food given a perish transition, and Rotten is only ever applied to
        // feast.
        feast.TransitionableProps = [new() { Type = EnumTransitionType.Perish }];

        // These drops give grain, fruit and meat a source that is not a recipe.
        world.Blocks.Add(new Block { Code = new("zones", "crop"), Drops = [new() { ResolvedItemstack = new(grain) }, new() { ResolvedItemstack = new(fruit) }] });
        world.EntityTypes.Add(new EntityProperties { Drops = [new() { ResolvedItemstack = new(meat) }] });
        // The jug holds liquids for the drink tests. The bowl is the meal vessel, and the pie is
        // the vessel the meal test scores without a recipe code.
        world.Blocks.Add(new BlockLiquidContainerBase { Code = new("zones", "jug") });
        world.Blocks.Add(new BlockMeal { Code = new("zones", "bowl") });
        world.Blocks.Add(new BlockPie { Code = new("zones", "pie") });

        // Feast needs four foods from four separate chains. Porridge gets a costlier grid route
        // through bread next to its one-step pot recipe.
        var grid = new[]
        {
            new GridRecipe { Name = feast.Code, IngredientPattern = "BWSC", Width = 4, Height = 1, Output = C(feast), Ingredients = { ["B"] = C(bread), ["W"] = C(brandy), ["S"] = C(stew), ["C"] = C(cake) } },
            new GridRecipe { Name = porridge.Code, IngredientPattern = "B", Width = 1, Height = 1, Output = C(porridge), Ingredients = { ["B"] = C(bread) } },
        };
        foreach (var recipe in grid)
        {
            // Ingredients are resolved against the world before each recipe is added.
            recipe.ResolveIngredients(world);
            world.GridRecipes.Add(recipe);
        }
        var game = world.Api.ModLoader.GetModSystem<RecipeRegistrySystem>();
        game.BarrelRecipes.Add(new BarrelRecipe { Code = "zones:wine", Ingredients = [new() { Code = juice.Code }], Output = new() { Code = wine.Code, ResolvedItemstack = new(wine) } });
        game.CookingRecipes.Add(new CookingRecipe { Code = "zones:stew", Ingredients = [P(cooked), P(juice)], CooksInto = Into(stew) });
        game.CookingRecipes.Add(new CookingRecipe { Code = "zones:porridge", Ingredients = [P(grain)], CooksInto = Into(porridge) });
        // Meat stew has no output. It exists only as the recipe code that Meal puts on the bowl,
        // and that code scores as a pot meal.
        game.CookingRecipes.Add(new CookingRecipe { Code = "zones:meatstew", Ingredients = [P(stew)] });
        var aca = world.Api.ModLoader.GetModSystem<ACARecipeRegistrySystem>();
        aca.MixingRecipes.Add(new CookingRecipe { Code = "zones:batter", Ingredients = [P(flour), P(syrup)], CooksInto = Into(batter) });
        // Salad likewise only names a mixing-bowl recipe for meal scoring; the client test expects
        // it to map to mixingbowl with weight 2.
        aca.MixingRecipes.Add(new CookingRecipe { Code = "zones:salad", Ingredients = [P(fruit)] });
        // Dough is kneaded from flour and water, the kneading step in bread's chain.
        aca.DoughRecipes.Add(new DoughRecipe { Code = "zones:dough", Ingredients = [new() { Inputs = [C(flour)] }, new() { Inputs = [C(water)] }], Output = S(dough) });
        // Fruit simmers into syrup, which is mixed with flour into batter for cake.
        aca.SimmerRecipes.Add(new SimmerRecipe { Code = "zones:syrup", Ingredients = [C(fruit)], Simmering = new() { SmeltedStack = S(syrup) } });

        foreach (var (code, _) in Bandages)
        {
            // Bandages go in the game domain, each initialized from JSON with 3 health, a value
            // the Bandages table is expected to replace.
            var item = new Item { Code = new("game", code) };
            var heal = new CollectibleBehaviorHealingItem(item);
            heal.Initialize(new JsonObject(JObject.Parse("""{"health":3}""")));
            item.CollectibleBehaviors = [heal];
            world.Items.Add(item);
            if (world.Side == EnumAppSide.Server) ServerBandages.Add(item);
        }
    }

    /// <summary>
    /// Both worlds come from the single shared boot, so every test works on the same entities and
    /// config.
    /// </summary>
    private static IWorldAccessor Server => Game.Started.ServerApi.World;
    private static IWorldAccessor Client => Game.Started.ClientApi.World;
    /// <summary>
    /// Codes and messages of the in-game errors the server player has received; Player clears them.
    /// </summary>
    private static List<(string Code, string Message)> Errors => Game.Started.ServerPlayer.IngameErrors;

    private static ItemStack Stack(string path, IWorldAccessor? world = null)
    {
        world ??= Server;
        // An item is tried first, then a block with the same path. The cast gives both sides of ??
        // one type.
        return new ItemStack((CollectibleObject)world.GetItem(new("zones", path)) ?? world.GetBlock(new("zones", path)));
    }

    private static ItemStack Rotten(string path, IWorldAccessor? world = null)
    {
        // A half-perished transition state, enough for the mask and tooltip tests to treat the
        // food as started to rot.
        var stack = Stack(path, world);
        var state = new TreeAttribute();
        state.SetFloat("perish", 0.5f);
        stack.Attributes["transitionstate"] = state;
        return stack;
    }

    private static ItemStack Jug(string liquid, IWorldAccessor? world = null)
    {
        // Fills the jug with 100 portion items, which is one litre at the liquid's itemsPerLitre
        // of 100.
        var jug = Stack("jug", world);
        ((BlockLiquidContainerBase)jug.Collectible).SetContent(jug, new ItemStack(Stack(liquid, world).Collectible, 100));
        return jug;
    }

    private static ItemStack Meal()
    {
        // A bowl holding one stew stack, with two servings under a pot-meal recipe code.
        var bowl = Stack("bowl");
        ((BlockMeal)bowl.Collectible).SetContents(bowl, [Stack("stew")]);
        bowl.Attributes.SetString("recipeCode", "zones:meatstew");
        bowl.Attributes.SetFloat("quantityServings", 2);
        return bowl;
    }

    // The server's player with the given saturation and thirst, no diet, no heal pool and no errors.
    private static EntityPlayer Player(float saturation, float thirst = 0)
    {
        // Player always returns this same entity, so each call resets whatever the previous test
        // left. The hunger and health behaviours are added only on first use.
        var entity = Game.Started.ServerPlayer.Entity;
        if (entity.GetBehavior<EntityBehaviorHunger>() == null) entity.Behaviors.Add(new EntityBehaviorHunger(entity));
        if (entity.GetBehavior<EntityBehaviorHealth>() == null) entity.Behaviors.Add(new EntityBehaviorHealth(entity));
        // Diet levels go to zero so that diet assertions see only what the test feeds.
        var hunger = Hunger(entity);
        (hunger.Saturation, hunger.FruitLevel, hunger.GrainLevel, hunger.ProteinLevel) = (saturation, 0, 0, 0);
        Thirst(entity).CurrentThirst = thirst;
        // Dropping the pool and the errors keeps the heal and notice assertions independent of
        // earlier tests.
        entity.Attributes.RemoveAttribute(Pool);
        Errors.Clear();
        return entity;
    }

    private static EntityBehaviorHunger Hunger(Entity entity) => entity.GetBehavior<EntityBehaviorHunger>()!;
    private static EntityBehaviorThirst Thirst(Entity entity) => entity.GetBehavior<EntityBehaviorThirst>()!;

    private static ItemSlot Eat(ItemStack stack, EntityAgent eater)
    {
        // Finishing a held interaction after one second stands for eating or drinking, with no
        // selections. The returned slot shows what is left of the stack.
        var slot = new DummySlot(stack);
        stack.Collectible.OnHeldInteractStop(1f, slot, eater, null!, null!);
        return slot;
    }

    private static string Info(ItemStack stack)
    {
        var text = new StringBuilder();
        // Builds the tooltip text as the client does, without extended info.
        stack.Collectible.GetHeldItemInfo(new DummySlot(stack), text, Client, false);
        return text.ToString();
    }

    [Fact]
    public void FoodIsGradedByTheDepthOfItsCheapestRecipeTree()
    {
        double Score(string path) => FoodQuality.OfStack(Server, Stack(path)).Score;

        // quern 2, kneading 2, oven 3 | press 2, barrel 2, distill 2 | fire 1, pot 1 + juice | simmer 1, mixing 2 + flour, oven 3
        Assert.Equal(new double[] { 7, 6, 4, 8 }, new[] { "bread", "brandyportion", "stew", "cake" }.Select(Score));
        // Porridge has a pot recipe from grain and a grid recipe from bread. The score of 1 shows
        // that the cheapest tree wins over the bread route, which starts at 7.
        Assert.Equal(1, Score("porridge"));
        Assert.Equal(1, Score("roast"));
        var feast = FoodQuality.OfStack(Server, Stack("feast"));
        // 22 makes the feast good while bread's 7 is not; the tooltip test shows 18 as the bar
        // bread falls short of.
        Assert.Equal(22, feast.Score);
        Assert.True(feast.Good);
        Assert.False(FoodQuality.OfStack(Server, Stack("bread")).Good);
    }

    [Fact]
    public void MasksDecideFirstThenSpoilageThenDrinks()
    {
        var config = FoodZoneSystem.Config;
        // By score alone the feast would be good; spoilage overrides that.
        Assert.False(FoodQuality.OfStack(Server, Rotten("feast")).Good);
        try
        {
            // A good-food mask wins even over rot.
            config.GoodFood = ["zones:feast"];
            Assert.True(FoodQuality.OfStack(Server, Rotten("feast")).Good);
            config.GoodFood = [];
            // A simple-food wildcard pattern overrides a passing score.
            config.SimpleFood = ["zones:fea*"];
            Assert.False(FoodQuality.OfStack(Server, Stack("feast")).Good);
        }
        finally
        {
            // Config is static and shared by every test, so the masks are emptied whatever
            // happens.
            config.GoodFood = [];
            config.SimpleFood = [];
        }

        var juice = FoodQuality.OfStack(Server, Stack("juiceportion"));
        var water = FoodQuality.OfStack(Server, Stack("waterportion"));
        // Juice is a good drink through its press depth of 2, but its satiety is not credited as
        // good. Water stays a simple drink.
        Assert.True(juice is { Drink: true, Good: true, GoodSatiety: false, Score: 2 });
        Assert.True(water is { Drink: true, Good: false, GoodHydration: false });
    }

    [Fact]
    public void MealsScoreTheirVesselPlusTheirContents()
    {
        double Score(string vessel, string? recipe)
        {
            var meal = Stack(vessel);
            if (recipe != null) meal.Attributes.SetString("recipeCode", recipe);
            return FoodQuality.OfMeal(Server, meal, [Stack("stew"), Stack("bread")]).Score;
        }

        // Contents 4 + 7; pot 1, mixing bowl 2, pie 3, unknown recipe as pot.
        Assert.Equal(new double[] { 12, 13, 14, 12 }, new[] { Score("bowl", "zones:meatstew"), Score("bowl", "zones:salad"), Score("pie", null), Score("bowl", "zones:none") });
    }

    [Fact]
    public void AboveTheBorderOnlyGoodFoodFillsAtThePremiumRate()
    {
        // 1200 is above the border, so only good food may fill, and at half rate. The feast's 300
        // adds 150 to saturation and 150 to grain, the category it gets by default from I.
        var player = Player(1200);

        Assert.True(Eat(Stack("feast"), player).Empty);
        Assert.Equal(1350, Hunger(player).Saturation);
        Assert.Equal(150, Hunger(player).GrainLevel);

        // Bread is simple, so the stack stays whole, saturation does not move, and a notice is
        // raised.
        Assert.Equal(1, Eat(Stack("bread"), player).StackSize);
        Assert.Equal(1350, Hunger(player).Saturation);
        Assert.Equal([("lhbalancesync-foodzones-simplefood", "Simple food cannot fill you past the zone border")], Errors);
    }

    [Fact]
    public void BelowTheBorderFoodFillsDoubleAndOnlyGoodFoodGoesOn()
    {
        var player = Player(1000);
        Eat(Stack("bread"), player);
        // Bread's 100 raw satiety fills double below the border. 62.5 raw takes 1000 to 1125, and
        // the remaining 37.5 add nothing because bread is simple.
        Assert.Equal(1125, Hunger(player).Saturation);

        // Player hands back the same entity, so this call only resets it.
        Player(1000);
        Eat(Stack("feast"), player);
        // 62.5 raw fill up to the border; the other 237.5 go on at 0.5, and only they count for diet.
        Assert.Equal((1125 + 237.5f * 0.5f, 237.5f * 0.5f), (Hunger(player).Saturation, Hunger(player).GrainLevel));
    }

    [Fact]
    public void SimpleFoodThatQuenchesIsEatenAtTheBorderOnlyWhileThirsty()
    {
        // Saturation is above the border, yet the fruit is eaten for its water while thirst is
        // 500. Thirst rises by 40 for a hydration of 20, and saturation stays put.
        var player = Player(1200, thirst: 500);
        Assert.True(Eat(Stack("fruit"), player).Empty);
        Assert.Equal(1200, Hunger(player).Saturation);
        Assert.Equal(540, Thirst(player).CurrentThirst);

        // At thirst 1500 the same fruit is refused with the simple-food notice.
        Player(1200, thirst: 1500);
        Assert.False(Eat(Stack("fruit"), player).Empty);
        Assert.Equal("lhbalancesync-foodzones-simplefood", Errors.Single().Code);
    }

    [Fact]
    public void ExpandedFoodCountsWhatItIsMadeWith()
    {
        var sandwich = Stack("sandwich");
        // The sandwich's depth comes from the codes in madeWith, not from its own item, which has
        // no recipe.
        sandwich.Attributes["expandedSats"] = new FloatArrayAttribute([0, 0, 0, 100, 0]);
        sandwich.Attributes["madeWith"] = new StringArrayAttribute(["zones:bread", "zones:cake"]);
        Assert.Equal(13, FoodQuality.OfStack(Server, sandwich).Score);

        // At 1200 the sandwich is simple and refused. At 1000 it fills like bread, up to 1125.
        var player = Player(1200);
        Assert.False(Eat(sandwich, player).Empty);
        Player(1000);
        Assert.True(Eat(sandwich, player).Empty);
        Assert.Equal(1125, Hunger(player).Saturation);
    }

    [Fact]
    public void AGoodDrinkFillsThirstAtThePremiumRateAndFeedsItsDietCategory()
    {
        // Both bars start at 1125. A litre of juice adds 150 thirst, half its hydration of 300. It
        // adds no saturation despite its satiety, yet still puts 40 into fruit.
        var player = Player(1125, thirst: 1125);

        Eat(Jug("juiceportion"), player);

        Assert.Equal(1275, Thirst(player).CurrentThirst);
        Assert.Equal(1125, Hunger(player).Saturation);
        Assert.Equal(40, Hunger(player).FruitLevel);
    }

    [Fact]
    public void ASimpleDrinkStopsAtTheBorderWithANotice()
    {
        // From 1000, water's 300 hydration fills double: 62.5 raw reaches 1125 and the rest is
        // dropped without a notice.
        var player = Player(0, thirst: 1000);
        Eat(Jug("waterportion"), player);
        Assert.Equal(1125, Thirst(player).CurrentThirst);
        Assert.Empty(Errors);

        // Once at the border, a simple drink adds nothing and now raises the notice.
        Eat(Jug("waterportion"), player);
        Assert.Equal(1125, Thirst(player).CurrentThirst);
        Assert.Equal("lhbalancesync-foodzones-simpledrink", Errors.Single().Code);
    }

    [Fact]
    public void AMealServesOnlyWhatFitsAndLeavesTheRestInTheBowl()
    {
        // 825 is 300 below the border. At the doubled rate, 150 of a serving's 300 satiety fill
        // that gap, so half a serving is eaten and 1.5 stay.
        var player = Player(825);
        var slot = new DummySlot(Meal());
        var bowl = (BlockMeal)slot.Itemstack.Collectible;

        Assert.True(bowl.tryFinishEatMeal(1f, slot, player, true));
        Assert.Equal(1125, Hunger(player).Saturation);
        Assert.Equal(1.5f, slot.Itemstack.Attributes.GetFloat("quantityServings"));

        // At the border the next serving is refused with the simple-food notice, and saturation
        // stays at 1125.
        Assert.Equal(1f, bowl.Consume(Server, Game.Started.ServerPlayer, slot, [Stack("stew")], 1f, true));
        Assert.Equal(1125, Hunger(player).Saturation);
        Assert.Equal("lhbalancesync-foodzones-simplefood", Errors.Single().Code);
    }

    [Fact]
    public void TheJoinedClientHoldsTheServersConfigGraphAndMealWeights()
    {
        // After joining, the client's copies must match the server's config and graph.
        var steps = FoodZoneSystem.ClientSteps!;

        Assert.True(FoodZoneSystem.ClientActive);
        Assert.Equal(FoodZoneSystem.Config.GoodScore, FoodZoneSystem.ClientConfig!.GoodScore);
        Assert.Equal(FoodZoneSystem.Config.SimpleDrinks, FoodZoneSystem.ClientConfig.SimpleDrinks);
        Assert.Equal(22, steps.Tree("zones:feast"));
        Assert.Equal("mixingbowl", steps.MealKind("zones:salad"));
        Assert.Equal(2, steps.Weight("mixingbowl"));
    }

    [Fact]
    public void HeldItemInfoShowsTheZoneLine()
    {
        // Tooltips are read on the client, so the stacks are built from the client world.
        Assert.EndsWith("Good food (depth 22)\n", Info(Stack("feast", Client)));
        Assert.Contains("Simple food (depth 7 of 18)", Info(Stack("bread", Client)));
        Assert.Contains("Simple food: it has started to rot", Info(Rotten("feast", Client)));
        // A non-food item shows only its own depth: 2 for flour, from grinding.
        Assert.Contains("Ingredient depth 2", Info(Stack("flour", Client)));
        Assert.Contains("Good drink (depth 2), water 300", Info(Jug("juiceportion", Client)));
    }

    [Fact]
    public void LiquidsLoseTheGamesNoNutritionLines()
    {
        // The water jug's tooltip is exactly one line: the game's lines for a no-nutrition liquid
        // are gone, while juice keeps its category line.
        var water = Info(Jug("waterportion", Client));

        Assert.Equal("Simple drink, water 300\n", water);
        Assert.Contains("Food Category: foodcategory-fruit", Info(Jug("juiceportion", Client)));
    }

    [Fact]
    public void HungerAndThirstBarsGetTheBorderMarkPremiumTintAndLockedArea()
    {
        var capi = Game.Started.ClientApi;
        // A hunger bar 200 wide at x 100, standing at 1350 of 1500.
        var hunger = new GuiElementStatbar(capi, new ElementBounds { fixedWidth = 200, fixedHeight = 10, renderX = 100 }) { value = 1350, maxValue = 1500 };
        var hud = new HudStatbar(capi);
        hud.Composers["statbar"] = new GuiComposer(capi, null!, "statbar").AddInteractiveElement(hunger, "saturationstatbar");
        // The thirst bar is the one the thirst HUD already has open.
        var thirst = capi.Gui.OpenedGuis.OfType<HudElementThirstBar>().Single().SingleComposer.GetStatbar("thirststatsbar");
        (thirst.value, thirst.maxValue) = (1275, 1500);
        // Every draw call is recorded in this list.
        var rendered = ((RenderAPI)capi.Render).Rendered;
        capi.Gui.OpenedGuis.Add(hud);
        try
        {
            // One tick of the bar updater attaches the marks before rendering. It is found as the
            // handler whose declaring type is nested in FoodZoneBars.
            capi.ClientEvent.TickListeners.Values.Single(l => l.Handler.Method.DeclaringType?.DeclaringType == typeof(FoodZoneBars)).Handler(1f);
            // Only the draws of the two bars below are compared.
            rendered.Clear();
            // On the hunger bar the border at 1125 of 1500 lies at 100 + 200 × 0.75 = 250. The
            // premium tint spans 200 × 225 / 1500 = 30 up to 280, the locked area covers the last
            // 20, and the 2-wide mark is centred on 250.
            hunger.RenderInteractiveElements(0f);
            thirst.RenderInteractiveElements(0f);

            // x, width, depth and red of each part: premium tint, locked area, border mark.
            Assert.Equal(new (double, double, float, float)[] { (250, 30, 60, 1), (280, 20, 60, 0), (249, 2, 61, 1), (261, 34.8, 60, 0.75f), (295.8, 52.2, 60, 0), (260, 2, 61, 1) },
                rendered.Select(r => (Math.Round(r.X, 3), Math.Round(r.Width, 3), r.Z, r.Color.X)));
        }
        finally
        {
            // OpenedGuis is shared by the whole client, so the added HUD is always removed.
            capi.Gui.OpenedGuis.Remove(hud);
        }
    }

    [Fact]
    public void FoodHealsLaterAtOneHitPointEveryTwoSeconds()
    {
        var player = Player(0);
        var health = player.GetBehavior<EntityBehaviorHealth>()!;
        health.Health = 5;
        // The healing tick is found by its handler's type. Its interval is in milliseconds, while
        // the handler takes seconds.
        var (tick, interval) = Game.Started.ServerApi.ServerEvent.TickListeners.Values.Single(l => l.Handler.Method.DeclaringType == typeof(FoodHealing));

        // Cooked meat's 4 health go into the pool, not straight into health.
        Eat(Stack("cookedmeat"), player);
        Assert.Equal((5f, 4f), (health.Health, player.Attributes.GetFloat(Pool)));

        // One 2-second tick moves one point from the pool to health.
        tick(interval / 1000f);
        Assert.Equal(2000, interval);
        Assert.Equal((6f, 3f), (health.Health, player.Attributes.GetFloat(Pool)));
        // Health is restored for later tests that share the entity.
        health.Health = health.MaxHealth;
    }

    [Fact]
    public void ANewMealReplacesTheHealPoolAndDeathClearsIt()
    {
        var player = Player(0);
        player.Attributes.SetFloat(Pool, 5);

        // Eating replaces the pool of 5 with the meal's 4 rather than adding up to 9.
        Eat(Stack("cookedmeat"), player);
        Assert.Equal(4, player.Attributes.GetFloat(Pool));

        // Death is expected to remove the pool attribute.
        Game.Started.ServerApi.ServerEvent.TriggerEntityDeath(player, new DamageSource());
        Assert.False(player.Attributes.HasAttribute(Pool));
    }

    [Fact]
    public void BandagesAndPoulticesHealTheTablesValues()
    {
        // Reading Started forces the boot, which runs AddFoods and fills ServerBandages.
        _ = Game.Started;
        Assert.Equal(Bandages.Select(b => b.Health), ServerBandages.Select(item => item.GetCollectibleBehavior<CollectibleBehaviorHealingItem>().Health));
    }
}
