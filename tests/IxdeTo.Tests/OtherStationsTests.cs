/*
 * Tests of station wear for blocks from other mods: the loom, brick furnace with its chimney,
 * small smelter and stone oven controller. AddTypes registers their block and item JSON, and the
 * mod's patches add the station behaviour to these blocks. The helpers place a held stack by
 * clicking (Hold), build a furnace with a chimney on top (Furnace), and read back the block code
 * or the dropped stacks at a position. The tests check how much wear each use adds, how a broken
 * station refuses work, and how a chimney's durability moves between the placed block and its
 * item.
 */
using IndustrialStory;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent;
using static IxdeTo.Tests.StationsTests;

namespace IxdeTo.Tests;

public class OtherStationsTests
{
    // The other mods' station blocks (the mod's patches add the behaviours) and what they work with.
    internal static void AddTypes(AssetManager assets)
    {
        foreach (var (file, json) in new[]
        {
            ("weaverscraft:blocktypes/loom", """{ "code": "loom", "entityClass": "BlockEntityLoom" }"""),
            ("industrialstory:blocktypes/brickfurnace", """{ "code": "brickfurnace", "class": "BlockBrickFurnace", "entityClass": "BlockEntityBrickFurnace" }"""),
            ("industrialstory:blocktypes/brickfurnacechimney", """{ "code": "brickfurnacechimney", "variantgroups": [{ "code": "side", "states": ["north", "east"] }] }"""),
            ("industrialstory:blocktypes/smallsmelter", """{ "code": "smallsmelter", "class": "BlockSmallSmelter" }"""),
            ("stonebakeoven:blocktypes/ovencontroller", """{ "code": "ovencontroller", "class": "BlockOvenController", "entityClass": "BlockEntityOvenController" }"""),
            ("game:itemtypes/resource/flaxtwine", """{ "code": "flaxtwine" }"""),
            ("game:itemtypes/resource/linen", """{ "code": "linen" }"""),
        })
        {
            assets.Texts[file + ".json"] = json;
        }
    }

    /// <summary>
    /// The side variant is appended. Chimneys are placed as "east" and drop as "north".
    /// </summary>
    const string Chimney = "industrialstory:brickfurnacechimney-";

    static ItemStack BlockStack(string code, int durability = 0)
    {
        var stack = new ItemStack(Server.World.GetBlock(new AssetLocation(code)));
        // Zero keeps the block's default durability, so only worn stacks are given a value.
        if (durability > 0) stack.Collectible.SetDurability(stack, durability);
        return stack;
    }

    static string Code(BlockPos pos) => Server.World.BlockAccessor.GetBlock(pos).Code.ToString();

    /// <summary>
    /// Entries are joined with ", ". An empty string means nothing dropped at that position.
    /// </summary>
    static string Dropped(BlockPos pos) => string.Join(", ", Drops(pos).Select(drop => drop + " " + drop.Collectible.GetRemainingDurability(drop)));

    static bool Hold(IPlayer player, ItemStack stack, BlockPos pos)
    {
        player.InventoryManager.ActiveHotbarSlot.Itemstack = stack;
        return Interact(player, Sel(pos));
    }

    // A furnace placed by the owner with a chimney of the given durability put on top.
    static (BlockEntityBrickFurnace, BlockPos) Furnace(IPlayer owner, int chimney = 0)
    {
        var furnace = (BlockEntityBrickFurnace)Place("industrialstory:brickfurnace", NewPos(), owner);
        // The chimney goes on by clicking the furnace with it in hand, and it ends up in the block
        // above, whose position is returned.
        Assert.True(Hold(owner, BlockStack(Chimney + "east", chimney), furnace.Pos));
        return (furnace, furnace.Pos.UpCopy());
    }

    [Fact]
    public void FinishingAClothWearsTheLoomAndABrokenLoomOnlyGivesUpItsCloth()
    {
        var owner = NewPlayer("Owner");
        var loom = (WeaversCraft.BlockEntityLoom)Place("weaverscraft:loom", NewPos(), owner);
        owner.InventoryManager.ActiveHotbarSlot.Itemstack = Stack("game:flaxtwine", 3);

        Assert.True(loom.OnInteract(owner));
        Assert.Equal(0f, Worn(loom));
        // The second interaction finishes the cloth, and only then is the loom worn.
        Assert.True(loom.OnInteract(owner));
        Assert.Equal(16f, Worn(loom));

        Broken(loom);
        Assert.True(loom.OnInteract(owner));
        // A broken loom still hands over its finished linen, which lands in hotbar slot 1.
        Assert.Equal("game:linen", owner.InventoryManager.GetOwnInventory("hotbar")[1].Itemstack.Collectible.Code.ToString());
        // After the cloth is taken, the broken loom accepts no more work.
        Assert.False(loom.OnInteract(owner));
        Assert.Equal(1, owner.InventoryManager.ActiveHotbarSlot.StackSize);
    }

    [Fact]
    public void EachRefuelWearsTheBrickFurnaceAndABrokenOneTakesNoFuel()
    {
        var owner = NewPlayer("Owner");
        var furnace = (BlockEntityBrickFurnace)Place("industrialstory:brickfurnace", NewPos(), owner);
        var fuel = new ItemStack(new Item { Code = new AssetLocation("game", "firewood"), CombustibleProps = new CombustibleProperties() }, 2);

        // One of the two logs is taken, and that refuel wears the furnace by 4.
        Assert.True(Hold(owner, fuel, furnace.Pos));
        Assert.Equal(4f, Worn(furnace));

        Broken(furnace);
        Assert.False(Hold(owner, fuel, furnace.Pos));
        // The earlier refuel left one log in the furnace and one in hand, and the broken furnace
        // leaves both unchanged.
        Assert.Equal((1, 1), (furnace.FuelCount, fuel.StackSize));
    }

    [Fact]
    public void BreakingTheFurnaceTakesDownItsChimneyAndDropsItWithItsDurability()
    {
        var owner = NewPlayer("Owner");
        // A worn chimney goes on with the 2000 it has left, and wears with the furnace.
        var (furnace, at) = Furnace(owner, chimney: 2000);
        Station(furnace).WearBy(100);
        Server.World.BlockAccessor.BreakBlock(furnace.Pos, owner);

        // Breaking the furnace clears the chimney block and drops it as the north variant, at 2000
        // minus the 100 wear.
        Assert.Equal(("game:air", "1x " + Chimney + "north 1900"), (Code(at), Dropped(at)));
        Assert.Equal("1x industrialstory:brickfurnace 1948", Dropped(furnace.Pos));

        // A chimney worn out with its furnace comes down and leaves nothing.
        (furnace, at) = Furnace(owner);
        // A fresh chimney wears along with the furnace, so breaking a broken furnace leaves no
        // chimney item.
        Broken(furnace);
        Server.World.BlockAccessor.BreakBlock(furnace.Pos, owner);
        Assert.Equal(("game:air", ""), (Code(at), Dropped(at)));
    }

    [Fact]
    public void LightingTheOvenWearsItsControllerAndABrokenOneStaysCold()
    {
        var owner = NewPlayer("Owner");
        var oven = (StoneBakeOven.BlockEntityOvenController)Place("stonebakeoven:ovencontroller", NewPos(), owner);
        Assert.True(Interact(owner, Sel(oven.Pos)));
        Assert.True(oven.IsBurning);
        Assert.Equal(4f, Worn(oven));

        var broken = (StoneBakeOven.BlockEntityOvenController)Place("stonebakeoven:ovencontroller", NewPos(), owner);
        Broken(broken);
        Assert.False(Interact(owner, Sel(broken.Pos)));
        // Calling ignite directly must also be blocked, not just the player's click.
        broken.igniteFuel();
        Assert.False(broken.IsBurning);

        // A firepit that is no station lights as always.
        var firepit = new BlockEntityFirepit();
        firepit.igniteFuel();
        Assert.True(firepit.IsBurning);
    }

    [Fact]
    public void BreakingAChimneyOnAFurnaceBreaksTheFurnace()
    {
        var owner = NewPlayer("Owner");
        var (furnace, at) = Furnace(owner);
        Station(furnace).WearBy(100);
        Server.World.BlockAccessor.BreakBlock(at, owner);

        Assert.Equal(("game:air", "game:air"), (Code(at), Code(furnace.Pos)));
        // The chimney item and the furnace both drop with the 100 wear taken off.
        Assert.Equal("1x " + Chimney + "north 1948", Dropped(at));
        Assert.Equal("1x industrialstory:brickfurnace 1948", Dropped(furnace.Pos));
    }

    [Fact]
    public void AWornChimneyIsNeitherPlacedNorPutOnASmelter()
    {
        var player = NewPlayer("Player");
        var worn = BlockStack(Chimney + "east", 2000);
        player.InventoryManager.ActiveHotbarSlot.Itemstack = worn;
        string? failure = null;
        var pos = NewPos();
        Assert.False(worn.Block.TryPlaceBlock(Server.World, player, worn, Sel(pos), ref failure));
        // The failure code is looked up under the "placefailure-" prefix to get the message shown
        // to the player.
        Assert.Equal("This part is worn and can't be placed again.", Lang.Get("placefailure-" + failure));

        Place("industrialstory:smallsmelter", pos);
        Assert.False(Hold(player, worn, pos));
        // The worn chimney was refused, so the block above the smelter is still air.
        Assert.Equal("game:air", Code(pos.UpCopy()));
        Assert.True(Hold(player, BlockStack(Chimney + "east"), pos));
        Assert.Equal(Chimney + "east", Code(pos.UpCopy()));
    }

    [Fact]
    public void AChimneyOnItsOwnDropsItsNorthVariant()
    {
        var pos = NewPos();
        Place(Chimney + "east", pos);
        Server.World.BlockAccessor.BreakBlock(pos, NewPlayer("Player"));
        // A chimney that was never worn drops at its full durability, as the north variant.
        Assert.Equal("1x " + Chimney + "north 2048", Dropped(pos));
    }
}
