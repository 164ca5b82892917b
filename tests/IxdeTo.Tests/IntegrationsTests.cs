/*
 * Runs the mod's changes to other mods' crafting on the shared server: saw speed, weaving skills,
 * hammer crushing, and the chemistry flask and reaction vessel. Player builds a new server player
 * with a class and extra traits each time, and Holding puts an item in its hand. Registered gives
 * each industrialstory code one item; Stale makes another item under the same code, so the tests
 * can require that results end up on the registered instance. Recipe helpers overwrite the static
 * recipesByDevice entry for their device before each use, and vessels get separate positions so
 * block interactions can find them.
 */
using ImmersiveWoodworking;
using IndustrialStory;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Common;
using Vintagestory.Server;
using WeaversCraft;

namespace IxdeTo.Tests;

public class IntegrationsTests
{
    private static int players;
    private static int positions;

    private static ServerCoreAPI Api => Game.Started.ServerApi;

    private static BlockAccessor Blocks => (BlockAccessor)Api.World.BlockAccessor;

    // A fresh player of that class (none for null) with those extra traits.
    private static ServerPlayer Player(string? characterClass, params string[] traits)
    {
        // Ids grow across tests, so each player is a new one.
        int id = 9400 + ++players;
        var player = new ServerPlayer(Api.Server, "integrations-" + id, "Worker", id);
        // Null leaves the player without a class.
        if (characterClass != null) player.Entity.WatchedAttributes.SetString("characterClass", characterClass);
        player.Entity.WatchedAttributes["extraTraits"] = new StringArrayAttribute(traits);
        return player;
    }

    private static ServerPlayer Holding(ServerPlayer player, CollectibleObject held, bool sneak = false)
    {
        player.InventoryManager.ActiveHotbarSlot.Itemstack = new ItemStack(held);
        player.Entity.Controls.Sneak = sneak;
        return player;
    }

    // The world's item of that code, registered on first use.
    private static Item Registered(string code)
    {
        var location = new AssetLocation("industrialstory", code);
        // Returning the existing item keeps one instance per code, which the assertions compare by
        // reference.
        if (Api.World.GetItem(location) is { } item) return item;
        item = new Item { Code = location };
        Api.World.Items.Add(item);
        return item;
    }

    // A stack on an item that has the code of a registered one but is not it.
    private static ItemStack Stale(string code, int size) => new(new Item { Code = Registered(code).Code }, size);

    private class FixedRandom(double value) : Random
    {
        /// <summary>
        /// Every roll gets the same value, so chance checks give fixed results.
        /// </summary>
        public override double NextDouble() => value;
    }

    [Fact]
    public void CarpentersSawAtTheSwiftHandsSpeed()
    {
        var woodworking = Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>();

        // A craftsman carpenter gets 0.35 without holding any saw.
        Assert.True(woodworking.TryGetSwiftsawFactor(Player("craftsman", "carpenter"), out float speed));
        Assert.Equal(0.35f, speed);
    }

    [Fact]
    public void OthersKeepTheSawsFactorAndAClasslessCarpenterIsNone()
    {
        var woodworking = Api.ModLoader.GetModSystem<ImmersiveWoodworkingModSystem>();
        var saw = new Item { Code = new AssetLocation("game", "saw-iron"), Tool = EnumTool.Saw, Attributes = new JsonObject(Newtonsoft.Json.Linq.JObject.Parse("""{ "swiftsawFactor": 0.8 }""")) };

        // A non-carpenter holding a saw keeps that saw's factor of 0.8. A carpenter without a
        // class gets no factor, and speed stays 1.
        Assert.True(woodworking.TryGetSwiftsawFactor(Holding(Player("craftsman", "tailor"), saw), out float speed));
        Assert.Equal(0.8f, speed);
        Assert.False(woodworking.TryGetSwiftsawFactor(Player(null, "carpenter"), out speed));
        Assert.Equal(1f, speed);
    }

    [Fact]
    public void TailorsSpinFasterAndRollFromTheWorldsRandom()
    {
        var world = Api.Server;
        Random random = world.Rand;
        var tailor = Player("citizen", "tailor");
        try
        {
            // With a roll of 0.5 steady hands passes and double row fails. A roll of 0.29 passes
            // double row, and 0.75 fails steady hands.
            world.Rand = new FixedRandom(0.5);
            Assert.Equal(0.55f, NoWeavingSkills.SpinTimeMultiplier(tailor));
            Assert.True(NoWeavingSkills.RollSteadyHands(tailor));
            Assert.False(NoWeavingSkills.RollDoubleRow(tailor));

            world.Rand = new FixedRandom(0.29);
            Assert.True(NoWeavingSkills.RollDoubleRow(tailor));
            world.Rand = new FixedRandom(0.75);
            Assert.False(NoWeavingSkills.RollSteadyHands(tailor));

            var weaver = Player("citizen", "smith");
            // A non-tailor gets no bonus even with a roll of 0.
            world.Rand = new FixedRandom(0);
            Assert.Equal(1f, NoWeavingSkills.SpinTimeMultiplier(weaver));
            Assert.False(NoWeavingSkills.RollSteadyHands(weaver));
            Assert.False(NoWeavingSkills.RollDoubleRow(weaver));
        }
        finally
        {
            // The world's random is put back for the other tests.
            world.Rand = random;
        }
    }

    [Fact]
    public void AssetsFinalizeMakesHammerCrushingThreeTimesFaster()
    {
        var ore = new Item { Code = new AssetLocation("industrialstory", "crushtest-ore") };
        var stone = new Item { Code = new AssetLocation("industrialstory", "crushtest-stone") };
        var hammer = new BehaviorAdvancedGroundProcessable(ore) { processTime = 6f };
        var knife = new BehaviorAdvancedGroundProcessable(stone) { processTime = 6f, ProcessingTool = EnumTool.Knife };
        ore.CollectibleBehaviors = [hammer];
        // The hammer behaviour is shared by both items yet must end at 2, so it is scaled once: 6
        // / 3, not 6 / 9. The knife behaviour stays at 6.
        stone.CollectibleBehaviors = [hammer, knife];
        Api.World.Items.Add(ore);
        Api.World.Items.Add(stone);
        try
        {
            Api.ModLoader.GetModSystem<IxdeToModSystem>().AssetsFinalize(Api);
        }
        finally
        {
            // Removed afterwards so the test items do not linger in the shared world.
            Api.World.Items.Remove(ore);
            Api.World.Items.Remove(stone);
        }

        Assert.Equal(2f, hammer.processTime);
        Assert.Equal(6f, knife.processTime);
    }

    [Fact]
    public void SmithsCrushWithAHammerNearlyTwiceAsFast()
    {
        var ore = new Item { Code = new AssetLocation("industrialstory", "crushtest-ore") };
        var hammer = new Item { Code = new AssetLocation("game", "hammer-iron"), Tool = EnumTool.Hammer };
        var crushing = new BehaviorAdvancedGroundProcessable(ore) { processTime = 2f, output = new JsonItemStack { ResolvedItemstack = new ItemStack(Registered("crushed"), 2) } };
        var cutting = new BehaviorAdvancedGroundProcessable(ore) { processTime = 2f, ProcessingTool = EnumTool.Knife, output = crushing.output };
        var smith = Holding(Player("craftsman", "smith"), hammer);
        var other = Holding(Player("craftsman"), hammer);

        // Runs one interaction step of that many seconds. It counts as crushed when the slot now
        // holds the registered crushed item.
        bool Crushed(IPlayer player, float seconds, BehaviorAdvancedGroundProcessable? processing = null)
        {
            var slot = new DummySlot(new ItemStack(ore));
            (processing ?? crushing).OnContainedInteractStep(slot, player, seconds);
            return slot.Itemstack?.Collectible == Registered("crushed");
        }

        // With a process time of 2, a smith finishes at 1.03 seconds but not at 1, while anyone
        // else needs the full 2.
        Assert.True(Crushed(smith, 1.03f));
        Assert.False(Crushed(smith, 1f));
        Assert.False(Crushed(other, 1.9f));
        Assert.True(Crushed(other, 2f));
        // The smith's speed applies only to hammer crushing, not to knife work.
        Assert.False(Crushed(Holding(Player("craftsman", "smith"), new Item { Code = new AssetLocation("game", "knife-iron"), Tool = EnumTool.Knife }), 1.03f, cutting));
    }

    /// <summary>
    /// Two chlorine and two water make one acid. The water and acid come from Stale, so matching
    /// has to go by code.
    /// </summary>
    private static void FlaskRecipe() => ApparatusRecipeSystem.recipesByDevice["receivingflask"] =
    [
        new ApparatusRecipe
        {
            gasInput = new GasInput { Code = "chlorine", Quantity = 2 },
            endInput = new JsonItemStack { StackSize = 2, ResolvedItemstack = Stale("water", 2) },
            product = new JsonItemStack { ResolvedItemstack = Stale("acid", 1) },
        },
    ];

    private static ApparatusReceivingFlaskEntity Flask(int water, ItemStack? product = null)
    {
        FlaskRecipe();
        var flask = new ApparatusReceivingFlaskEntity { Api = Api };
        // The flask's water is the registered item, unlike the recipe's stale one.
        flask.WaterSlot.Itemstack = new ItemStack(Registered("water"), water);
        flask.ProductSlot.Itemstack = product;
        return flask;
    }

    [Fact]
    public void FlaskAbsorbsTheWholePortionsItsWaterAllows()
    {
        var flask = Flask(water: 5);

        // Seven chlorine allows three portions but five water only two. Water drops by 4 to 1, and
        // two acid appear on the registered item.
        Assert.True(flask.TryAbsorbGas("chlorine", 7));
        Assert.Equal(1, flask.WaterSlot.StackSize);
        Assert.Equal(2, flask.ProductSlot.StackSize);
        Assert.Same(Registered("acid"), flask.ProductSlot.Itemstack.Collectible);
        var recipes = Api.ModLoader.GetModSystem<ApparatusRecipeSystem>();
        // A registered water stack matches the stale recipe input; no stack at all matches
        // nothing.
        Assert.Same(ApparatusRecipeSystem.recipesByDevice["receivingflask"][0], recipes.MatchFlaskRecipe("chlorine", flask.WaterSlot.Itemstack));
        Assert.Null(recipes.MatchFlaskRecipe("chlorine", null));
    }

    [Fact]
    public void FlaskAbsorbsNothingForOtherGasOrAFullOrForeignProductSlot()
    {
        var flask = Flask(water: 5, new ItemStack(Registered("acid"), 9));
        // With nine acid and five water, one portion goes in, leaving 3 water and 10 acid.
        Assert.True(flask.TryAbsorbGas("chlorine", 8));
        Assert.Equal(3, flask.WaterSlot.StackSize);
        Assert.Equal(10, flask.ProductSlot.StackSize);
        // Water 3 and chlorine 8 would allow another portion, so this refusal comes from the
        // product slot.
        Assert.False(flask.TryAbsorbGas("chlorine", 8));

        // Water in the product slot is a foreign product, and steam has no recipe; neither call
        // changes a slot.
        flask = Flask(water: 5, new ItemStack(Registered("water"), 1));
        Assert.False(flask.TryAbsorbGas("chlorine", 8));
        Assert.False(flask.TryAbsorbGas("steam", 8));
        Assert.Equal(5, flask.WaterSlot.StackSize);
        Assert.Equal(1, flask.ProductSlot.StackSize);
    }

    [Fact]
    public void VesselOutputIsRebuiltOnTheRegisteredItem()
    {
        var vessel = new ApparatusReactionVesselEntity { Api = Api };
        ItemStack stack = Stale("acid", 3);

        vessel.EmitToOutput(ref stack);

        // Slot 3 is the output and must hold the registered acid, with the count kept.
        Assert.Same(Registered("acid"), vessel.inventory[3].Itemstack.Collectible);
        Assert.Equal(3, vessel.inventory[3].StackSize);
    }

    private static void VesselRecipe(string initiationType, bool needsIgnition = false) => ApparatusRecipeSystem.recipesByDevice["reactionvessel"] =
    [
        new ApparatusRecipe
        {
            // One powder of the registered item makes one acid.
            inputs = [new JsonItemStack { Code = Registered("powder").Code }],
            product = new JsonItemStack { ResolvedItemstack = new ItemStack(Registered("acid")) },
            initiationType = initiationType,
            needsIgnition = needsIgnition,
        },
    ];

    // A vessel holding that much powder, placed at a position of its own.
    private static (ApparatusReactionVesselEntity Vessel, BlockSelection At) Vessel(int powder)
    {
        // Each vessel gets its own X, four apart, leaving X + 1 free for a stove.
        var pos = new BlockPos(9400 + ++positions * 4, 10, 9400);
        var vessel = new ApparatusReactionVesselEntity { Api = Api, Pos = pos };
        if (powder > 0) vessel.inventory[0].Itemstack = new ItemStack(Registered("powder"), powder);
        // Registering the entity lets block interactions at that position find it.
        Blocks.BlockEntities[pos] = vessel;
        return (vessel, new BlockSelection { Position = pos });
    }

    /// <summary>
    /// A stir is a sneaking click with a stick.
    /// </summary>
    private static ServerPlayer Stirrer() => Holding(Player("citizen"), new Item { Code = new AssetLocation("game", "stick") }, sneak: true);

    [Fact]
    public void AStirStartsAnInstantReactionOnceForOneBatch()
    {
        VesselRecipe("instantaneous");
        var (vessel, at) = Vessel(powder: 3);
        var stirrer = Stirrer();

        // Without a stir the instant recipe does not start.
        Assert.False(vessel.TryStartReaction());
        Assert.True(new ApparatusReactionVessel().OnBlockInteractStart(Api.World, stirrer, at));
        // After one stir exactly one batch starts: powder goes from 3 to 2 and one acid lands in
        // slot 3.
        Assert.True(vessel.TryStartReaction());
        Assert.False(vessel.TryStartReaction());

        Assert.Equal(2, vessel.inventory[0].StackSize);
        Assert.Equal(1, vessel.inventory[3].StackSize);
        Assert.Empty(stirrer.IngameErrors);
    }

    [Fact]
    public void StoveAndStoveTopStirTheVesselTheStoveHosts()
    {
        VesselRecipe("instantaneous");
        var (vessel, at) = Vessel(powder: 3);
        // The stove sits next to the vessel and hosts it.
        var stove = new BlockEntityStove { Api = Api, Pos = new BlockPos(at.Position.X + 1, at.Position.Y, at.Position.Z), hostedVessel = vessel };
        Blocks.BlockEntities[stove.Pos] = stove;

        Assert.True(new BlockStove().OnBlockInteractStart(Api.World, Stirrer(), new BlockSelection { Position = stove.Pos }));
        Assert.True(vessel.TryStartReaction());
        // The stove top is the block above the stove. Both forward the stir, so two batches use
        // two of the three powder.
        Assert.True(new BlockStoveTop().OnBlockInteractStart(Api.World, Stirrer(), new BlockSelection { Position = stove.Pos.UpCopy() }));
        Assert.True(vessel.TryStartReaction());
        Assert.Equal(1, vessel.inventory[0].StackSize);
    }

    [Fact]
    public void BusyOrUnstirrableVesselsRefuseTheStir()
    {
        var stirrer = Stirrer();
        VesselRecipe("instantaneous", needsIgnition: true);
        var (vessel, at) = Vessel(powder: 1);
        var block = new ApparatusReactionVessel();

        // An ignition recipe on an unlit vessel refuses the stir with the nothing notice, and a
        // reacting vessel refuses it with the busy notice. The click still counts as handled each
        // time.
        Assert.True(block.OnBlockInteractStart(Api.World, stirrer, at));
        vessel.isIgnited = true;
        vessel.isReacting = true;
        Assert.True(block.OnBlockInteractStart(Api.World, stirrer, at));
        Assert.Equal(new[] { ("lhbalancesync-vessel-stir-nothing", Lang.Get("lhbalancesync:vessel-stir-nothing")), ("lhbalancesync-vessel-stir-busy", Lang.Get("lhbalancesync:vessel-stir-busy")) },
            stirrer.IngameErrors);
        // Messages are translated text, not the raw key.
        Assert.NotEqual("lhbalancesync:vessel-stir-busy", stirrer.IngameErrors[1].Message);

        VesselRecipe("heated");
        vessel.isReacting = false;
        // A heated recipe is not started by stirring and gets the nothing notice, yet
        // TryStartReaction still starts it.
        Assert.True(block.OnBlockInteractStart(Api.World, stirrer, at));
        Assert.Equal("lhbalancesync-vessel-stir-nothing", stirrer.IngameErrors[2].Code);
        Assert.True(vessel.TryStartReaction());
        Assert.True(vessel.isReacting);
    }

    [Fact]
    public void OtherClicksGoToTheVessel()
    {
        VesselRecipe("instantaneous");
        var (vessel, at) = Vessel(powder: 0);
        var stick = new Item { Code = new AssetLocation("game", "stick") };

        // Sneaking with powder instead of a stick, or holding a stick without sneaking, is handled
        // by the vessel as usual.
        Assert.True(new ApparatusReactionVessel().OnBlockInteractStart(Api.World, Holding(Player("citizen"), Registered("powder"), sneak: true), at));
        Assert.True(new ApparatusReactionVessel().OnBlockInteractStart(Api.World, Holding(Player("citizen"), stick), at));
        // The stick ends up in slot 1, and with no powder nothing reacts.
        Assert.Equal("game:stick", vessel.inventory[1].Itemstack.Collectible.Code.ToString());
        Assert.False(vessel.TryStartReaction());
    }

    [Fact]
    public void HoverHintShowsForAnIdleStirrableVessel()
    {
        VesselRecipe("instantaneous");
        var (vessel, _) = Vessel(powder: 1);
        string Info()
        {
            var dsc = new System.Text.StringBuilder();
            vessel.GetBlockInfo(Game.Started.ServerPlayer, dsc);
            return dsc.ToString();
        }

        Assert.Contains(Lang.Get("lhbalancesync:vessel-stir-hint"), Info());
        // The hint key has a translation, so the Contains checks compare real text.
        Assert.NotEqual("lhbalancesync:vessel-stir-hint", Lang.Get("lhbalancesync:vessel-stir-hint"));
        // A reacting vessel no longer shows the hint.
        vessel.isReacting = true;
        Assert.DoesNotContain(Lang.Get("lhbalancesync:vessel-stir-hint"), Info());
    }
}
