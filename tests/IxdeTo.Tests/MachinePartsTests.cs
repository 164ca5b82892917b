/*
 * Tests of station wear on the woodworking machines, pulverizer, helve hammer and toggle. These
 * are parts that fit into a station, take its wear, break it when spent and drop with their
 * remaining durability. AddTypes registers the block and item JSON these tests need. Machine and
 * Fit build working stations through real player interactions, and Tick and Break drive them. The
 * shared helpers (Place, Stack, Interact, Station, Worn, Broken, Drops) come from StationsTests,
 * so each test builds its own station at a fresh position.
 */
using ImmersiveWoodworking;
using IxdeTo.Balance.Stations;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent.Mechanics;
using static IxdeTo.Tests.StationsTests;

namespace IxdeTo.Tests;

public class MachinePartsTests
{
    // The woodworking machines with their parts, and the game's pulverizer parts and metal bits.
    internal static void AddTypes(AssetManager assets)
    {
        // Each pair is an asset path and its JSON text. The ".json" suffix is added when it is
        // stored, so the path here leaves it out.
        foreach (var (file, json) in new[]
        {
            ("immersivewoodworking:blocktypes/sawmill", """{ "code": "sawmill", "class": "BlockSawmill", "entityClass": "BlockEntitySawmill" }"""),
            ("immersivewoodworking:blocktypes/chopper", """{ "code": "chopper", "class": "BlockChopper", "entityClass": "BlockEntityChopper" }"""),
            ("immersivewoodworking:itemtypes/machineparts", """[{ "code": "sawmillsash" }, { "code": "sawmillcrankshaft" }, { "code": "sawmilllevers" }, { "code": "sawmillcarriage" }, { "code": "chopperdrive" }, { "code": "chopperarm" }]"""),
            ("game:itemtypes/resource/pounder", """{ "code": "pounder", "variantgroups": [{ "code": "metal", "states": ["copper"] }] }"""),
            ("game:itemtypes/resource/pulverizertoggle", """{ "code": "pulverizertoggle", "variantgroups": [{ "code": "wood", "states": ["oak"] }] }"""),
            ("game:itemtypes/resource/metalbit", """{ "code": "metalbit", "variantgroups": [{ "code": "metal", "states": ["copper", "iron"] }] }"""),
        })
        {
            assets.Texts[file + ".json"] = json;
        }
    }

    /// <summary>
    /// Machine fits all four of these before a sawmill can run.
    /// </summary>
    static readonly string[] SawmillParts = ["sawmillsash", "sawmillcrankshaft", "sawmilllevers", "sawmillcarriage"];

    // The part in the player's hand, at the given durability, goes into the machine by the player's click.
    static void Fit(IPlayer player, BlockEntity machine, string code, int durability = 0)
    {
        // Codes without a domain are taken to be woodworking parts, so "sawmillsash" becomes
        // "immersivewoodworking:sawmillsash", while "game:pounder-copper" stays as it is.
        var stack = Stack(code.Contains(':') ? code : "immersivewoodworking:" + code);
        // Zero, the default, leaves the item's own default durability untouched.
        if (durability > 0) stack.Collectible.SetDurability(stack, durability);
        player.InventoryManager.ActiveHotbarSlot.Itemstack = stack;
        // Fitting counts as a successful interaction, so a rejected part fails the test here
        // rather than later.
        Assert.True(Interact(player, Sel(machine.Pos)));
    }

    static BlockEntityContainer Machine(string code, IPlayer owner)
    {
        // The cast means both machines are expected to expose an Inventory, which the tests use:
        // slot 0 for input and slot 1 for output.
        var machine = (BlockEntityContainer)Place("immersivewoodworking:" + code, NewPos(), owner);
        // Any code other than "sawmill" gets the two chopper parts.
        foreach (var part in code == "sawmill" ? SawmillParts : ["chopperdrive", "chopperarm"]) Fit(owner, machine, part);
        return machine;
    }

    // One second of the machine's server tick.
    static void Tick(BlockEntity machine) =>
        Server.ServerEvent.TickListeners.Values.Single(listener => listener.Handler.Target == machine).Handler(1f);

    // What breaking the block drops, each with its durability, sorted.
    static string[] Break(BlockEntity machine, IPlayer breaker)
    {
        Server.World.BlockAccessor.BreakBlock(machine.Pos, breaker);
        // Each entry reads like "1x game:pounder-copper 900". Order sorts these strings, so the
        // expected arrays are listed in that order.
        return Drops(machine.Pos).Select(drop => drop + " " + drop.Collectible.GetRemainingDurability(drop)).Order().ToArray();
    }

    [Fact]
    public void ASawmillOrChopperPassThatEmptiesTheInputWearsIt()
    {
        var owner = NewPlayer("Owner");
        foreach (var code in new[] { "sawmill", "chopper" })
        {
            var machine = Machine(code, owner);
            // Two logs take two working ticks to process, which is why the test runs three ticks
            // in all.
            machine.Inventory[0].Itemstack = Stack("game:firewood", 2);
            Tick(machine);
            // The first tick consumes one log but leaves input behind, so it must not wear the
            // machine yet.
            Assert.Equal(0f, Worn(machine));
            Tick(machine);
            Tick(machine);

            // One wear for the emptying pass, machine-driven with the owner away: 4 × (1 + 1 + 1).
            Assert.Equal(2, machine.Inventory[1].StackSize);
            Assert.Equal(12f, Worn(machine));
        }
    }

    [Fact]
    public void ABrokenSawmillOrChopperStandsStillButStillHandsOutItsOutput()
    {
        var owner = NewPlayer("Owner");
        foreach (var code in new[] { "sawmill", "chopper" })
        {
            var machine = Machine(code, owner);
            machine.Inventory[0].Itemstack = Stack("game:firewood");
            machine.Inventory[1].Itemstack = Stack("game:firewood");
            Broken(machine);

            // A broken machine reports a speed of zero, whichever kind of machine it is.
            Assert.Equal(0f, machine is BlockEntitySawmill sawmill ? sawmill.EffectiveSawSpeed() : ((BlockEntityChopper)machine).EffectiveChopSpeed());
            Tick(machine);
            // The input log is still there after a tick, so nothing was processed.
            Assert.Equal(1, machine.Inventory[0].StackSize);
            // The first click takes the output out, even though the machine is broken.
            Assert.True(Interact(owner, Sel(machine.Pos)));
            Assert.True(machine.Inventory[1].Empty);
            Assert.False(Interact(owner, Sel(machine.Pos))); // the output now in hand can't go in
        }
    }

    [Fact]
    public void WithLockUseAVisitorCannotWorkTheSawmill()
    {
        var sawmill = Machine("sawmill", NewPlayer("Owner"));
        var visitor = NewPlayer("Visitor");
        visitor.InventoryManager.ActiveHotbarSlot.Itemstack = Stack("game:firewood");
        // The config is static and shared, so the finally block restores it for the rest of the
        // suite.
        StationRules.Config.LockUse = true;
        try
        {
            Assert.False(Interact(visitor, Sel(sawmill.Pos)));
        }
        finally
        {
            StationRules.Config.LockUse = false;
        }
        // With the lock lifted, the visitor's click is accepted and the held log goes into the
        // input slot.
        Assert.True(Interact(visitor, Sel(sawmill.Pos)));
        Assert.Equal(1, sawmill.Inventory[0].StackSize);
    }

    [Fact]
    public void AnInstalledPartKeepsItsDurabilityWearsWithTheStationAndDropsWithWhatIsLeft()
    {
        var owner = NewPlayer("Owner");
        var pulverizer = Place("game:pulverizerframe", NewPos(), owner);
        Fit(owner, pulverizer, "game:pounder-copper", 1000);
        Fit(owner, pulverizer, "game:pulverizertoggle-oak");
        var helve = Place("game:helvehammerbase", NewPos(), owner);
        Fit(owner, helve, "game:helvehammer-copper", 1000);
        var sawmill = Place("immersivewoodworking:sawmill", NewPos(), owner);
        Fit(owner, sawmill, "sawmillsash", 1000);
        var chopper = Place("immersivewoodworking:chopper", NewPos(), owner);
        Fit(owner, chopper, "chopperarm", 1000);
        // Each part fitted at 1000 is worn by 100 along with its station, so it drops at 900. The
        // station blocks drop their own values.
        foreach (var machine in new[] { pulverizer, helve, sawmill, chopper }) Station(machine).WearBy(100);

        Assert.Equal(["1x game:pounder-copper 900", "1x game:pulverizerframe 1948", "1x game:pulverizertoggle-oak 1948"], Break(pulverizer, owner));
        Assert.Equal(["1x game:helvehammer-copper 900", "1x game:helvehammerbase 924"], Break(helve, owner));
        Assert.Equal(["1x immersivewoodworking:sawmill 1436", "1x immersivewoodworking:sawmillsash 900"], Break(sawmill, owner));
        Assert.Equal(["1x immersivewoodworking:chopper 1948", "1x immersivewoodworking:chopperarm 900"], Break(chopper, owner));
    }

    [Fact]
    public void AWornOutPartBreaksTheStationAndLeavesItsScrap()
    {
        var owner = NewPlayer("Owner");
        var helve = Place("game:helvehammerbase", NewPos(), owner);
        // A part fitted at 50 and worn by 50 reaches zero, which breaks the station.
        Fit(owner, helve, "game:helvehammer-copper", 50);
        var pulverizer = Place("game:pulverizerframe", NewPos(), owner);
        Fit(owner, pulverizer, "game:pounder-copper", 50);
        Station(helve).WearBy(50);
        Station(pulverizer).WearBy(50);

        Assert.True(Station(helve).Broken && Station(pulverizer).Broken);
        // The spent hammer head leaves metal bits, shown at durability 0, instead of itself.
        Assert.Equal(["1x game:helvehammerbase 974", "20x game:metalbit-copper 0"], Break(helve, owner));
        Assert.Equal(["1x game:firewood 0", "1x game:pulverizerframe 1998"], Break(pulverizer, owner));
    }

    [Fact]
    public void AHelveHammerWearsItsLinkedToggleAndBreaksWhenTheToggleIsSpent()
    {
        var owner = NewPlayer("Owner");
        var helve = (BEHelveHammer)Place("game:helvehammerbase", NewPos(), owner);
        var toggle = Place("game:toggle", NewPos(), owner);
        // Setting the link directly ties the helve to the toggle block without building a
        // mechanical network.
        helve.mptoggle = new BEBehaviorMPToggle(toggle);
        Station(toggle).WearBy(1020);
        Station(helve).WearBy(4);

        // Wear of 1020 spends the toggle completely.
        Assert.Equal((0f, true), (Station(toggle).Durability, Station(toggle).Broken));
        // The helve is broken by its spent toggle, even though its own durability was only worn by
        // 4 down to 1020.
        Assert.Equal((1020f, true), (Station(helve).Durability, Station(helve).Broken));
    }

    // Broken by someone else, each piece loses CaptureDamage × the station's max durability (0.05 × 1536, rounded up).
    [Fact]
    public void ABreakerWhoIsNotTheOwnerCostsThePartsToo()
    {
        var owner = NewPlayer("Owner");
        var sawmill = Place("immersivewoodworking:sawmill", NewPos(), owner);
        Fit(owner, sawmill, "sawmillsash", 1000);
        Assert.Equal(["1x immersivewoodworking:sawmill 1460", "1x immersivewoodworking:sawmillsash 924"], Break(sawmill, NewPlayer("Thief")));
    }
}
