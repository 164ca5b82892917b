/*
 * Exercises the drafting table and schematic items against the shared started game, acting as its
 * one server player. AddAssets and AddRecipes hand the game asset texts and grid recipes that the
 * mod reads and rewrites, as the durability, recipe removal and loot chance tests check. Hold,
 * PlaceTable, Click and OpenSheet drive the table the way the player would. Tree, Info and State
 * read its saved tree, hover text and block variant back. All tests share that player and world,
 * so each places its table at its own x (0, 10, … 70), and Hold empties the hotbar first.
 */
using System.Text;
using IxdeTo.Balance.Schematics;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace IxdeTo.Tests;

public class SchematicsTests
{
    private const string Flintlock = "maltiezfirearms:schematic-flintlock";
    /// <summary>
    /// Estate is treated as a secret schematic: the table repairs it but refuses to start a copy of
    /// it.
    /// </summary>
    private const string Estate = "lhbalancesync:settlementschematic-estate";

    // The game's own items and a loot randomizer, as the game's asset files.
    internal static void AddAssets(AssetManager assets)
    {
        // The variant group makes the code game:paper-parchment, the sheet and recipe ingredient
        // used throughout.
        assets.Texts["game:itemtypes/paper.json"] = """{ "code": "paper", "variantgroups": [{ "code": "type", "states": ["parchment"] }] }""";
        assets.Texts["game:itemtypes/inkandquill.json"] = """{ "code": "inkandquill" }""";
        assets.Texts["game:blocktypes/sail.json"] = """{ "code": "sail" }""";
        // The ray test's cell coordinates depend on this shape; its comment places the sheet cells
        // 1/16 above the table's top.
        assets.Texts["game:shapes/block/clutter/drafting-table-stuff.json"] = """
            { "elements": [{ "name": "origin", "from": [0, 0, 0], "to": [16, 16, 16], "children": [
                { "name": "table", "from": [0, 15, 14], "to": [16, 16, 22], "rotationOrigin": [0, 15, 14], "rotationX": -90 }] }] }
            """;
        // The variant gives maltiezfirearms:schematic-flintlock, the Flintlock constant.
        assets.Texts["maltiezfirearms:itemtypes/schematic.json"] = """{ "code": "schematic", "variantgroups": [{ "code": "type", "states": ["flintlock"] }] }""";
        // Flintlock at 0.1 and a rusty gear at 0.4: the loot test expects only the first halved,
        // to 0.05.
        assets.Texts["game:itemtypes/lootrandomizer.json"] = """
            { "code": "lootrandomizer", "class": "ItemStackRandomizer", "attributes": { "stacks": [
                { "code": "maltiezfirearms:schematic-flintlock", "chance": 0.1 }, { "code": "game:gear-rusty", "chance": 0.4 }] } }
            """;
    }

    /// <summary>
    /// The gating test expects sail-bypass (no schematic) and sail-wrong-schematic (barony)
    /// removed, while sail-gated (Estate) and the mod's own lhbalancesync:sail stay.
    /// </summary>
    internal static void AddRecipes(IWorldAccessor world)
    {
        // A tool cost of 0 still resolves to a DurabilityChange of -1 on the schematic, while the
        // parchment is consumed.
        world.GridRecipes.Add(Recipe("game:parchment-from-schematic", EnumItemClass.Item, "game:paper-parchment", 0, Flintlock, "game:paper-parchment"));
        // With a tool cost of 3 the schematic resolves to a DurabilityChange of -3 and is not
        // consumed.
        world.GridRecipes.Add(Recipe("lhbalancesync:parchment-from-schematic", EnumItemClass.Item, "game:paper-parchment", 3, Flintlock));
        world.GridRecipes.Add(Recipe("game:sail-bypass", EnumItemClass.Block, "game:sail", 0, "game:paper-parchment"));
        world.GridRecipes.Add(Recipe("game:sail-wrong-schematic", EnumItemClass.Block, "game:sail", 0, "lhbalancesync:settlementschematic-barony"));
        world.GridRecipes.Add(Recipe("game:sail-gated", EnumItemClass.Block, "game:sail", 0, Estate, "game:paper-parchment"));
        world.GridRecipes.Add(Recipe("lhbalancesync:sail", EnumItemClass.Block, "game:sail", 0, "game:paper-parchment"));
    }

    /// <summary>
    /// Builds a one-row grid recipe whose inputs take the keys A, B, C… in order. For example,
    /// (Flintlock, parchment) gives the pattern "AB", Width 2, A → Flintlock, B → parchment. Every
    /// ingredient is typed Item and gets the same toolCost, and only the output uses outputType.
    /// </summary>
    private static GridRecipe Recipe(string name, EnumItemClass outputType, string output, int toolCost, params string[] inputs) => new()
    {
        Name = new AssetLocation(name),
        IngredientPattern = string.Concat(inputs.Select((_, i) => (char)('A' + i))),
        Width = inputs.Length,
        Height = 1,
        Ingredients = inputs.Select((code, i) => (Key: ((char)('A' + i)).ToString(), Value: new CraftingRecipeIngredient
        {
            Type = EnumItemClass.Item, Code = new AssetLocation(code), ToolDurabilityCost = toolCost,
        })).ToDictionary(pair => pair.Key, pair => pair.Value),
        Output = new CraftingRecipeIngredient { Type = outputType, Code = new AssetLocation(output) },
    };

    private static IWorldAccessor Server => Game.Started.ServerApi.World;
    private static IWorldAccessor Client => Game.Started.ClientApi.World;
    private static IPlayer Player => Game.Started.ServerPlayer;

    /// <summary>
    /// Empties every hotbar slot before filling the active one, so a later scan of the hotbar (as
    /// in the copy test's Single) finds only what the table handed back. It returns the active slot
    /// so callers can see what a click took or left.
    /// </summary>
    private static ItemSlot Hold(IPlayer player, ItemStack stack)
    {
        foreach (ItemSlot slot in player.InventoryManager.GetOwnInventory("hotbar")) slot.Itemstack = null;
        player.InventoryManager.ActiveHotbarSlot.Itemstack = stack;
        return player.InventoryManager.ActiveHotbarSlot;
    }

    /// <summary>
    /// Places a north-facing empty table at y 60, z 7000 through TryPlaceBlock as the server
    /// player, asserting that it succeeded.
    /// </summary>
    private static BlockPos PlaceTable(int x)
    {
        var pos = new BlockPos(x, 60, 7000);
        string failure = null;
        Assert.True(Server.GetBlock(new AssetLocation("lhbalancesync:draftingtable-north-empty"))
            .TryPlaceBlock(Server, Player, null, new BlockSelection { Position = pos }, ref failure));
        return pos;
    }

    /// <summary>
    /// The selection box index picks what is clicked. Index 0 is the default used to put down or
    /// take the schematic and to start a sheet, and a sheet cell is clicked by passing its index.
    /// </summary>
    private static bool Click(BlockPos pos, int cell = 0) =>
        Server.BlockAccessor.GetBlock(pos).OnBlockInteractStart(Server, Player, new BlockSelection { Position = pos.Copy(), SelectionBoxIndex = cell });

    // A table holding the schematic with an open sheet; the pattern's target cells come back.
    private static List<int> OpenSheet(BlockPos pos, ItemStack schematic)
    {
        // A null schematic means one already lies on the table, as after a ruined sheet.
        if (schematic != null)
        {
            Hold(Player, schematic);
            Click(pos);
        }
        Hold(Player, Game.Stack(Server, "game:paper-parchment"));
        Click(pos);
        return Targets(pos);
    }

    /// <summary>
    /// The saved "pattern" holds one byte per sheet cell. Cells set to 1 are the ones to ink, and
    /// all others count as blots.
    /// </summary>
    private static List<int> Targets(BlockPos pos)
    {
        byte[] pattern = Tree(pos).GetBytes("pattern");
        return Enumerable.Range(0, pattern.Length).Where(cell => pattern[cell] == 1).ToList();
    }

    /// <summary>
    /// Serialises the server block entity into a fresh tree so a test can read fields such as
    /// pattern, cells and active.
    /// </summary>
    private static TreeAttribute Tree(BlockPos pos)
    {
        var tree = new TreeAttribute();
        Server.BlockAccessor.GetBlockEntity(pos).ToTreeAttributes(tree);
        return tree;
    }

    private static string Info(BlockPos pos)
    {
        var text = new StringBuilder();
        Server.BlockAccessor.GetBlockEntity(pos).GetBlockInfo(Player, text);
        return text.ToString();
    }

    /// <summary>
    /// The variant is "empty" with no schematic on the table and "stuff" once one lies there.
    /// </summary>
    private static string State(BlockPos pos) => Server.BlockAccessor.GetBlock(pos).Variant["state"];

    private static (string Code, string Message) LastError => Game.Started.ServerPlayer.IngameErrors.Last();
    private static string LastMessage => Game.Started.ServerPlayer.Messages.Last().Message;

    /// <summary>
    /// Sets the remaining durability directly. For example, Worn(Estate, 1) leaves 1 of Estate's 5.
    /// </summary>
    private static ItemStack Worn(string code, int durability)
    {
        ItemStack stack = Game.Stack(Server, code);
        stack.Collectible.SetDurability(stack, durability);
        return stack;
    }

    // The server sends the table's tree to the client, as it does after MarkDirty.
    private static void SyncToClient(BlockPos pos)
    {
        // The client block is set from the server block's code first, so a client block entity
        // exists before the server's tree is loaded into it.
        Client.BlockAccessor.SetBlock(Client.GetBlock(Server.BlockAccessor.GetBlock(pos).Code).Id, pos);
        Client.BlockAccessor.GetBlockEntity(pos).FromTreeAttributes(Tree(pos), Client);
    }

    [Fact]
    public void DraftingTableCopiesAWholeSchematicCellByCell()
    {
        BlockPos pos = PlaceTable(0);
        Hold(Player, Game.Stack(Server, Flintlock));
        // Putting a schematic down takes it out of the hand and switches the block to its "stuff"
        // state.
        Assert.True(Click(pos));
        Assert.Null(Player.InventoryManager.ActiveHotbarSlot.Itemstack);
        Assert.Equal("stuff", State(pos));
        Assert.Contains("Use parchment to start a sheet.", Info(pos));

        ItemSlot parchment = Hold(Player, Game.Stack(Server, "game:paper-parchment", 2));
        Assert.True(Click(pos));
        // Starting a sheet uses one parchment: 2 becomes 1.
        Assert.Equal(1, parchment.StackSize);
        List<int> targets = Targets(pos);
        Assert.Equal(39, targets.Count);
        Assert.Contains("Copying the schematic", Info(pos));
        Assert.Contains("Cells to ink: 39, blots: 0 of 2", Info(pos));

        ItemSlot quill = Hold(Player, Game.Stack(Server, "game:inkandquill"));
        foreach (int cell in targets) Assert.True(Click(pos, cell));

        // Each inked cell costs the quill one durability: 96 − 39 = 57.
        Assert.Equal(96 - 39, quill.Itemstack.Collectible.GetRemainingDurability(quill.Itemstack));
        ItemStack copy = Player.InventoryManager.GetOwnInventory("hotbar").Select(slot => slot.Itemstack)
            .Single(stack => stack?.Collectible.Code.ToString() == Flintlock);
        Assert.True(copy.Attributes.GetBool("lhSchematicCopy"));
        Assert.EndsWith(" (copy)", copy.GetName());
        Assert.Equal("You drew a copy of the schematic.", LastMessage);
        // The schematic stays on the table after the copy is made, ready for another sheet.
        Assert.Contains("Use parchment to start a sheet.", Info(pos));
    }

    [Fact]
    public void DraftingTableRepairsAWornSchematicAndGivesItBack()
    {
        BlockPos pos = PlaceTable(10);
        ItemStack schematic = Worn(Estate, 1);
        // Estate at 1 of 5 is worn, so the sheet repairs rather than copies.
        List<int> targets = OpenSheet(pos, schematic);
        Assert.Contains("Repairing the schematic", Info(pos));
        Assert.Equal(38, targets.Count);

        Hold(Player, Game.Stack(Server, "game:inkandquill"));
        targets.ForEach(cell => Click(pos, cell));

        ItemSlot hand = Hold(Player, null);
        Assert.True(Click(pos));
        // Finishing the repair sheet restores Estate to its full 5.
        Assert.Equal(5, hand.Itemstack.Collectible.GetRemainingDurability(hand.Itemstack));
        Assert.Equal("empty", State(pos));
        Assert.Contains("No schematic on the table.", Info(pos));
    }

    [Fact]
    public void TableRefusesCopiesOtherItemsAndCopiesOfSecretSchematics()
    {
        BlockPos pos = PlaceTable(20);
        ItemStack copy = Game.Stack(Server, Flintlock);
        copy.Attributes.SetBool("lhSchematicCopy", true);
        ItemSlot hand = Hold(Player, copy);
        // The click is handled but refused: the copy stays in the same stack in hand, and the
        // table stays empty.
        Assert.True(Click(pos));
        Assert.Equal("lhbalancesync-schematic-copy-no-table", LastError.Code);
        Assert.Same(copy, hand.Itemstack);
        Assert.Equal("empty", State(pos));

        Hold(Player, Game.Stack(Server, "game:inkandquill"));
        // A quill on a table without a sheet is not handled at all.
        Assert.False(Click(pos));

        Hold(Player, Game.Stack(Server, Estate));
        Click(pos);
        ItemSlot parchment = Hold(Player, Game.Stack(Server, "game:paper-parchment"));
        // The parchment click is handled but raises the secret error, keeps the parchment (1 left)
        // and opens no sheet.
        Assert.True(Click(pos));
        Assert.Equal("lhbalancesync-schematic-nocopy-secret", LastError.Code);
        Assert.Equal(1, parchment.StackSize);
        Assert.False(Tree(pos).GetBool("active"));
    }

    [Fact]
    public void BlotsWearTheSchematicUntilItIsDestroyed()
    {
        BlockPos pos = PlaceTable(30);
        List<int> targets = OpenSheet(pos, Game.Stack(Server, Flintlock));
        // The sheet has 112 cells. The first three not in the pattern are deliberate blots, one
        // past the two allowed.
        int[] blots = Enumerable.Range(0, 112).Except(targets).Take(3).ToArray();
        ItemSlot quill = Hold(Player, Game.Stack(Server, "game:inkandquill"));
        foreach (int cell in blots) Click(pos, cell);

        Assert.Equal("lhbalancesync-schematic-sheet-ruined", LastError.Code);
        // Blots also cost the quill: 96 − 3 = 93.
        Assert.Equal(93, quill.Itemstack.Collectible.GetRemainingDurability(quill.Itemstack));
        Assert.Equal("stuff", State(pos));
        Assert.Contains("Use parchment to start a sheet.", Info(pos));

        targets = OpenSheet(pos, null);
        // The ruined sheet wore the Flintlock from 2 to 1, so the next sheet is a repair.
        Assert.Contains("Repairing the schematic", Info(pos));
        Hold(Player, Game.Stack(Server, "game:inkandquill"));
        foreach (int cell in Enumerable.Range(0, 112).Except(targets).Take(3)) Click(pos, cell);

        // A second ruined sheet takes the last durability, destroying the schematic and emptying
        // the table.
        Assert.Equal("lhbalancesync-schematic-destroyed", LastError.Code);
        Assert.Equal("empty", State(pos));
        Assert.Contains("No schematic on the table.", Info(pos));
    }

    [Fact]
    public void TakingTheSchematicMidSheetWearsItOnlyWhenInked()
    {
        BlockPos pos = PlaceTable(40);
        OpenSheet(pos, Game.Stack(Server, Flintlock));
        ItemSlot hand = Hold(Player, null);
        Click(pos);
        Assert.Equal("The blank sheet is discarded.", LastMessage);
        // Taking the schematic before any cell is inked discards the sheet and leaves its
        // durability at 2.
        Assert.Equal(2, hand.Itemstack.Collectible.GetRemainingDurability(hand.Itemstack));

        List<int> targets = OpenSheet(pos, hand.Itemstack);
        Hold(Player, Game.Stack(Server, "game:inkandquill"));
        Click(pos, targets[0]);
        hand = Hold(Player, null);
        Click(pos);
        Assert.Equal("lhbalancesync-schematic-sheet-abandoned", LastError.Code);
        // After one inked cell, taking it abandons the sheet and wears it from 2 to 1.
        Assert.Equal(1, hand.Itemstack.Collectible.GetRemainingDurability(hand.Itemstack));
    }

    [Fact]
    public void BreakingTheTableDropsTheSchematicAndAnEmptyTable()
    {
        BlockPos pos = PlaceTable(50);
        ItemStack schematic = Game.Stack(Server, Flintlock);
        OpenSheet(pos, schematic);

        Server.BlockAccessor.BreakBlock(pos, Player);

        Assert.Equal("game:air", Server.BlockAccessor.GetBlock(pos).Code.ToString());
        var drops = ((WorldBase)Server).LoadedEntities.Values.OfType<EntityItem>().Where(item => item.Pos.AsBlockPos.Equals(pos)).Select(item => item.Itemstack).ToList();
        // Exactly two drops: the very schematic instance that was put down, and the table in its
        // empty form.
        Assert.Equal(2, drops.Count);
        Assert.Contains(schematic, drops);
        Assert.Contains(drops, stack => stack.Collectible.Code.ToString() == "lhbalancesync:draftingtable-north-empty");
    }

    /// <summary>
    /// A minimal intersection supplier over the client's block accessor, which AABBIntersectionTest
    /// needs to look up blocks.
    /// </summary>
    private record RayTester(IBlockAccessor blockAccessor) : IWorldIntersectionSupplier;

    [Fact]
    public void RayFromTheBlockAbovePicksTheSheetCellTheQuillInks()
    {
        BlockPos pos = PlaceTable(60);
        // Index 5 of the target cells, so the ray aims at a cell the quill would really ink.
        int cell = OpenSheet(pos, Game.Stack(Server, Flintlock))[5];
        SyncToClient(pos);
        Hold(Game.Started.ClientPlayer, Game.Stack(Client, "game:inkandquill"));
        var test = new AABBIntersectionTest(new RayTester(Client.BlockAccessor));
        // Straight down onto the cell's centre, which the shape puts 1/16 above the table's top.
        test.ray.origin.Set(pos.X + (1.5 + cell % 14) / 16, pos.Y + 1.9, pos.Z + (10.5 - cell / 14) / 16);
        test.ray.dir.Set(0, -1, 0);
        BlockPos above = pos.UpCopy();

        // A filter that rejects the drafting table leaves nothing to hit.
        Assert.False(test.RayIntersectsBlockSelectionBox(above.Copy(), (_, block) => block is not BlockDraftingTable));
        Assert.False(test.RayIntersectsBlockSelectionBox(above.Copy(), null, true));
        // Without a filter the ray hits through the block above. The test then expects the passed
        // position to have been moved onto the table and the hit box to be the sheet cell.
        Assert.True(test.RayIntersectsBlockSelectionBox(above, null));

        Assert.Equal(cell, test.hitOnSelectionBox);
        Assert.Equal(pos, above);
        Assert.IsType<BlockDraftingTable>(test.blockIntersected);
        Hold(Player, Game.Stack(Server, "game:inkandquill"));
        Click(above, test.hitOnSelectionBox);
        // Clicking with the box the ray found inks exactly that cell in the saved "cells".
        Assert.Equal(1, Tree(pos).GetBytes("cells")[cell]);
    }

    [Fact]
    public void QuillNearAnOpenSheetSwaysTheViewLessForATailor()
    {
        BlockPos pos = PlaceTable(70);
        OpenSheet(pos, Game.Stack(Server, Flintlock));
        SyncToClient(pos);
        ClientPlayer player = Game.Started.ClientPlayer;
        IInputAPI input = Game.Started.ClientApi.Input;
        var sway = Game.Started.ClientApi.ModLoader.GetModSystem<DraftingSway>();
        (float, float) Frame(long ms, ItemStack held)
        {
            Hold(player, held);
            Game.Started.ClientApi.Client.ElapsedMilliseconds = ms;
            (float yaw, float pitch) = (input.MouseYaw, input.MousePitch);
            sway.OnRenderFrame(0.016f, EnumRenderStage.Before);
            return (input.MouseYaw - yaw, input.MousePitch - pitch);
        }
        (player.Entity.Pos.X, player.Entity.Pos.Y, player.Entity.Pos.Z) = (pos.X + 0.5, pos.Y + 1, pos.Z + 3);
        player.CurrentBlockSelection = new BlockSelection { Position = pos.Copy() };
        string characterClass = player.Entity.WatchedAttributes.GetString("characterClass");
        try
        {
            Frame(1000, null);
            (float yaw, float pitch) = Frame(1000, Game.Stack(Client, "game:inkandquill"));
            Assert.NotEqual(0, yaw);
            Assert.NotEqual(0, pitch);
            // Putting the quill away undoes the sway exactly, so its yaw change is the negative of
            // the one before.
            Assert.Equal(-yaw, Frame(1000, null).Item1, 5);

            player.Entity.WatchedAttributes.SetString("characterClass", "tailor");
            // A tailor sways 0.66 times as much as the previous character class.
            Assert.Equal(0.66 * yaw, Frame(1000, Game.Stack(Client, "game:inkandquill")).Item1, 5);

            // Looking away keeps the sway; more than 4 blocks away it settles and stops.
            player.CurrentBlockSelection = null;
            Assert.NotEqual((0f, 0f), Frame(1500, Game.Stack(Client, "game:inkandquill")));
            player.Entity.Pos.Z = pos.Z + 6;
            // This frame lets the sway settle at 6 blocks away, so the next one moves nothing.
            Frame(2000, Game.Stack(Client, "game:inkandquill"));
            Assert.Equal((0f, 0f), Frame(2500, Game.Stack(Client, "game:inkandquill")));
        }
        finally
        {
            // The class is restored and one empty-hand frame is run so the shared client's view
            // isn't left swayed for other tests.
            player.Entity.WatchedAttributes.SetString("characterClass", characterClass);
            Frame(3000, null);
        }
    }

    [Fact]
    public void SchematicsAreToolsThatRecipesWearInsteadOfConsume()
    {
        // Schematics get durabilities (2 and 5) like tools, and the quill gets 96.
        Assert.Equal(2, Server.GetItem(new AssetLocation(Flintlock)).Durability);
        Assert.Equal(5, Server.GetItem(new AssetLocation(Estate)).Durability);
        Assert.Equal(96, Server.GetItem(new AssetLocation("game:inkandquill")).Durability);
        CraftingRecipeIngredient[] game = Server.GridRecipes.Single(r => r.Name.ToString() == "game:parchment-from-schematic").ResolvedIngredients;
        CraftingRecipeIngredient own = Server.GridRecipes.Single(r => r.Name.ToString() == "lhbalancesync:parchment-from-schematic").ResolvedIngredients[0];
        Assert.Equal((false, -1), (game[0].Consume, game[0].DurabilityChange));
        Assert.True(game[1].Consume);
        Assert.Equal((false, -3), (own.Consume, own.DurabilityChange));

        var original = new DummySlot(Worn(Estate, 1));
        original.Itemstack.Collectible.DamageItem(Server, null, original, 1);
        // Damaging the original down to 0 leaves it in its slot at 0 remaining.
        Assert.Equal(0, original.Itemstack.Collectible.GetRemainingDurability(original.Itemstack));

        ItemStack copy = Game.Stack(Server, Estate);
        copy.Attributes.SetBool("lhSchematicCopy", true);
        // A copy's maximum durability is 2 rather than Estate's 5, and damage of 2 removes it from
        // its slot.
        Assert.Equal(2, copy.Collectible.GetMaxDurability(copy));
        Assert.EndsWith(" (copy)", copy.GetName());
        var slot = new DummySlot(copy);
        copy.Collectible.DamageItem(Server, null, slot, 2);
        Assert.Null(slot.Itemstack);
    }

    [Fact]
    public void GatedRecipesWithoutTheirExactSchematicAreRemoved()
    {
        var names = Server.GridRecipes.Select(recipe => recipe.Name?.ToString()).ToList();
        Assert.DoesNotContain("game:sail-bypass", names);
        Assert.DoesNotContain("game:sail-wrong-schematic", names);
        Assert.Contains("game:sail-gated", names);
        Assert.Contains("lhbalancesync:sail", names);
    }

    [Fact]
    public void UncertifiedAnvilsHaveLessDurabilityAndASuffix()
    {
        foreach (string code in new[] { "game:anvil-steel", "chiseltools:chiseledanvil-iron" })
        {
            // A bare Block with durability 300 shows that the rule applies by code, to both the
            // game's anvil and a chiseltools anvil.
            var anvil = new ItemStack(new Block { Code = new AssetLocation(code), Durability = 300 });
            // Without the certified attribute, the maximum durability is halved (300 → 150) and
            // the name gets a suffix.
            Assert.Equal(150, anvil.Collectible.GetMaxDurability(anvil));
            Assert.EndsWith(" (uncertified)", anvil.GetName());

            anvil.Attributes.SetBool("lhbalancesync:certified", true);
            Assert.Equal(300, anvil.Collectible.GetMaxDurability(anvil));
            Assert.DoesNotContain("uncertified", anvil.GetName());
        }
    }

    [Fact]
    public void FlintlockSchematicDropChanceIsHalvedOnceOnBothSides()
    {
        foreach (IWorldAccessor world in new[] { Server, Client })
        {
            Item randomizer = world.GetItem(new AssetLocation("game:lootrandomizer"));
            // OnLoaded runs on each side's own item. The expected result is 0.1 halved once to
            // 0.05, with the entry flagged lhChanceHalved and the gear's 0.4 left alone.
            randomizer.OnLoaded(world.Api);
            var stacks = (JArray)randomizer.Attributes["stacks"].Token;
            Assert.Equal(0.05f, stacks[0]["chance"].Value<float>());
            Assert.True(stacks[0]["lhChanceHalved"].Value<bool>());
            Assert.Equal(0.4f, stacks[1]["chance"].Value<float>());
        }
    }
}
