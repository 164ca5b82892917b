/*
 * Tests stations from the chiseltools mod and from the game: wear and certification carried
 * through grid crafting, breaking on placement, the broken tint on what the client draws, and
 * recycling output scaled by the worst station's wear. Worlds, positions, players and placing come
 * from StationsTests' helpers, imported statically. Stacks are built with Block and Stack, crafted
 * through Craft, placed with PlaceStack and drawn with Draw.
 */
using IxdeTo.Balance.Stations;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using static IxdeTo.Tests.StationsTests;

namespace IxdeTo.Tests;

public class DecoStationsTests
{
    // The chiseltools mod's chiseled anvil and barrel, and the game's colour maps with their texture.
    internal static void AddTypes(AssetManager assets)
    {
        assets.Texts["chiseltools:blocktypes/chiseledanvil.json"] = """{ "code": "chiseledanvil", "entityClass": "BEDecoAnvil", "variantgroups": [{ "code": "metal", "states": ["iron"] }] }""";
        assets.Texts["chiseltools:blocktypes/chiseledbarrel.json"] = """{ "code": "chiseledbarrel", "entityClass": "BEDecoBarrel" }""";
        assets.Texts["game:config/colormaps.json"] = """[{ "code": "climatePlantTint", "texture": { "base": "climate/plant" } }]""";
        assets.Texts["game:textures/climate/plant.png"] = "";
    }

    private static ItemStack Block(string code, int durability = 0, bool certified = false)
    {
        // A durability of 0 leaves the stack as it comes; certified sets the mod's flag attribute.
        var stack = new ItemStack(Server.World.GetBlock(new AssetLocation(code)));
        if (durability > 0) stack.Collectible.SetDurability(stack, durability);
        if (certified) stack.Attributes.SetBool("lhbalancesync:certified", true);
        return stack;
    }

    // The grid makes the recipe's output from what lies in it.
    private static ItemStack Craft(ItemStack output, params ItemStack[] inputs)
    {
        // The output lands in a fresh slot and each input gets its own DummySlot; the recipe holds
        // nothing but the resolved output, so only the inputs differ between calls.
        var slot = new DummySlot();
        new GridRecipe { Output = new CraftingRecipeIngredient { ResolvedItemStack = output } }
            .GenerateOutputStack(inputs.Select(stack => (ItemSlot)new DummySlot(stack)).ToArray(), slot);
        return slot.Itemstack;
    }

    private static BEBehaviorOwnedStation PlaceStack(ItemStack stack, IPlayer player)
    {
        // Places as the given player at a new position, ignores the failure reason and returns the
        // station behavior of whatever block entity ends up there.
        var pos = NewPos();
        string? failure = null;
        stack.Block.TryPlaceBlock(Server.World, player, stack, Sel(pos), ref failure);
        return Station(Server.World.BlockAccessor.GetBlockEntity(pos));
    }

    /// <summary>
    /// Keeps every mesh handed over, whichever overload is used, so Draw can count them and read
    /// their tint ids.
    /// </summary>
    private class Pool : ITerrainMeshPool
    {
        public readonly List<MeshData> Meshes = [];
        public void AddMeshData(MeshData data, int lodlevel = 1) => Meshes.Add(data);
        public void AddMeshData(MeshData data, float[] tfMatrix, int lodLevel = 1) => Meshes.Add(data);
        public void AddMeshData(MeshData data, ColorMapData colormapdata, int lodlevel = 1) => Meshes.Add(data);
    }

    // What the client draws for the block at pos: the tesselation's result and the climate map ids of each face.
    private static (bool, byte[][]) Draw(BlockPos pos)
    {
        OnClient(pos);
        var pool = new Pool();
        bool drawn = Client.World.BlockAccessor.GetBlockEntity(pos).OnTesselation(pool, null);
        // Four vertices make a face, so VerticesCount / 4 ids are kept per mesh: a cube of 24
        // vertices gives 6; a mesh with no ids gives an empty array.
        return (drawn, pool.Meshes.Select(mesh => mesh.ClimateColorMapIds?[..(mesh.VerticesCount / 4)] ?? []).ToArray());
    }

    [Fact]
    public void AChiseledAnvilCraftedFromAStationKeepsItsWearAndCertification()
    {
        // A certified copper anvil at 300 plus an iron ingot makes a chiseled iron anvil.
        var output = Craft(Block("chiseltools:chiseledanvil-iron"), Block("game:anvil-copper", 300, certified: true), Stack("game:ingot-iron"));

        Assert.Equal(300, output.Collectible.GetRemainingDurability(output));
        Assert.True(output.Attributes.GetBool("lhbalancesync:certified"));
        var station = PlaceStack(output, NewPlayer("Smith"));
        Assert.False(station.Broken);
        // Counted as the game's iron anvil, which needs certification: this one has it.
        Assert.Equal((300f, 512), (station.Durability, station.MaxDurability));
        // An uncertified anvil gives an uncertified chiseled iron anvil, with the game's iron anvil's reduced durability.
        var anvil = PlaceStack(Craft(Block("chiseltools:chiseledanvil-iron"), Block("game:anvil-copper")), NewPlayer("Smith"));
        // Without certification the anvil is still whole, but its max falls to 256, half of 512.
        Assert.Equal((false, 256), (anvil.Broken, anvil.MaxDurability));
    }

    [Fact]
    public void AnUntrackedChiseledStationBreaksWhenPlacedOutsideCreative()
    {
        // A chiseled barrel from nowhere carries no tracked wear, so it breaks when a survival
        // player places it but not for a creative one.
        Assert.True(PlaceStack(Block("chiseltools:chiseledbarrel"), NewPlayer("Builder")).Broken);
        Assert.False(PlaceStack(Block("chiseltools:chiseledbarrel"), NewPlayer("Creative", EnumGameMode.Creative)).Broken);

        // Crafted from no station it is tracked all the same, and whole.
        var barrel = PlaceStack(Craft(Block("chiseltools:chiseledbarrel"), Stack("game:firewood")), NewPlayer("Builder"));
        // 64 is the barrel's full durability.
        Assert.Equal((false, 64f), (barrel.Broken, barrel.Durability));
    }

    [Fact]
    public void ABrokenStationIsDrawnWithTheBrokenTint()
    {
        // The id expected on each face is the broken tint's rect index plus one.
        byte tint = (byte)(Client.Client.ColorMaps["lhbalancesyncBrokenTint"].RectIndex + 1);
        // A chiseled anvil draws itself, a quern leaves its default mesh to the game (both wrapped); a helve hammer is not wrapped.
        foreach (string code in new[] { "chiseltools:chiseledanvil-iron", "game:quern-granite", "game:helvehammerbase" })
        {
            var pos = NewPos();
            Broken(Place(code, pos));
            var (drawn, faces) = Draw(pos);
            Assert.True(drawn);
            // One mesh, its six faces all carrying the tint.
            Assert.Equal(Enumerable.Repeat(tint, 6), Assert.Single(faces));
        }
    }

    [Fact]
    public void AWholeStationIsDrawnUntintedAndTheSharedMeshStaysUntinted()
    {
        var quern = NewPos();
        var anvil = NewPos();
        Place("game:quern-granite", quern);
        Place("chiseltools:chiseledanvil-iron", anvil);

        // A whole quern draws nothing itself and hands over no mesh, leaving the game's default
        // mesh to be drawn.
        Assert.Equal((false, []), Draw(quern));
        var (drawn, faces) = Draw(anvil);
        Assert.True(drawn);
        // The whole anvil hands over one mesh with no tint ids.
        Assert.Empty(Assert.Single(faces));
        Broken(Server.World.BlockAccessor.GetBlockEntity(quern));
        Draw(quern);
        // After the quern is broken and drawn, the game's default quern mesh must still have no
        // tint ids.
        Assert.Null(Client.TesselatorManager.GetDefaultBlockMesh(Client.World.GetBlock(new AssetLocation("game:quern-granite"))).ClimateColorMapIds);
    }

    [Fact]
    public void RecyclingAWornStationGivesLessOfALargerOutput()
    {
        // A barrel with 16 of 64 left: floor(5 + 5 × 0.25) of 10 firewood.
        Assert.Equal(6, Craft(Stack("game:firewood", 10), Block("game:barrel", 16)).StackSize);
    }

    [Fact]
    public void TheWorstStationDecidesAndSingleOrStationOutputsStayWhole()
    {
        // The barrel at 48 of 64 alone would give floor(5 + 5 × 0.75) = 8, so the 7 comes from the
        // anvil, the worse of the two.
        Assert.Equal(7, Craft(Stack("game:firewood", 10), Block("game:barrel", 48), Block("game:anvil-copper", 256), Stack("game:firewood")).StackSize);
        // A barrel at full durability gives the whole 10.
        Assert.Equal(10, Craft(Stack("game:firewood", 10), Block("game:barrel"), Stack("game:ingot-iron")).StackSize);
        // By the formula one firewood from a barrel at 16 would be floor(0.5 + 0.125) = 0; a
        // single output stays 1.
        Assert.Equal(1, Craft(Stack("game:firewood"), Block("game:barrel", 16)).StackSize);
        // The output is itself a barrel and keeps its 2 where the formula would give floor(1 +
        // 0.25) = 1.
        Assert.Equal(2, Craft(new ItemStack(Server.World.GetBlock(new AssetLocation("game:barrel")), 2), Block("game:barrel", 16)).StackSize);
    }
}
