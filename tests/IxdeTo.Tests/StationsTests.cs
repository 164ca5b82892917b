/*
 * Tests stations, the game's workshop blocks that the mod gives a BEBehaviorOwnedStation behaviour
 * for owner, durability, wear, breaking and repair. They build stations directly on the shared
 * started game and drive each one's own methods, such as grinding, striking, pressing or crafting,
 * then read the wear back. NewPos and NewPlayer hand out fresh positions and players kept out of
 * the server's online lists, so tests don't see each other's stations or players.
 * StationRules.Config is global, so tests that change it set it back before finishing.
 */
using IxdeTo.Balance.Stations;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;
using Vintagestory.Server;

namespace IxdeTo.Tests;

public class StationsTests
{
    // The game's own station blocks and the items they work with, as their type files (the mod's patches add the behaviours).
    internal static void AddGameTypes(AssetManager assets)
    {
        foreach (var (file, json) in new[]
        {
            ("blocktypes/metal/anvil", """{ "code": "anvil", "class": "BlockAnvil", "entityClass": "BlockEntityAnvil", "variantgroups": [{ "code": "metal", "states": ["copper"] }] }"""),
            ("blocktypes/wood/barrel", """{ "code": "barrel", "class": "BlockBarrel", "entityClass": "BlockEntityBarrel" }"""),
            ("blocktypes/wood/bellows", """{ "code": "bellows", "entityClass": "BlockEntityBellows" }"""),
            ("blocktypes/wood/fruitpress", """{ "code": "fruitpress", "entityClass": "BlockEntityFruitPress" }"""),
            ("blocktypes/wood/mechanics/helvehammerbase", """{ "code": "helvehammerbase", "class": "BlockHelveHammer", "entityClass": "BEHelveHammer" }"""),
            ("blocktypes/stone/quern", """{ "code": "quern", "class": "BlockQuern", "entityClass": "BlockEntityQuern", "variantgroups": [{ "code": "rock", "states": ["granite"] }] }"""),
            ("blocktypes/wood/mechanics/pulverizerframe", """{ "code": "pulverizerframe", "class": "BlockPulverizer", "entityClass": "BEPulverizer", "entityBehaviors": [{ "name": "BEBehaviorMPPulverizer" }] }"""),
            ("blocktypes/wood/mechanics/toggle", """{ "code": "toggle", "entityClass": "BlockEntity" }"""),
            ("itemtypes/tool/hammer", """{ "code": "hammer", "tool": "hammer", "durability": 400, "variantgroups": [{ "code": "metal", "states": ["copper"] }] }"""),
            ("itemtypes/tool/helvehammer", """{ "code": "helvehammer", "variantgroups": [{ "code": "metal", "states": ["copper", "iron"] }] }"""),
            ("itemtypes/resource/ingot", """{ "code": "ingot", "variantgroups": [{ "code": "metal", "states": ["copper", "iron"] }] }"""),
            ("itemtypes/resource/stone", """{ "code": "stone", "crushingProps": { "hardnessTier": 1 }, "variantgroups": [{ "code": "rock", "states": ["granite"] }] }"""),
            ("itemtypes/resource/firewood", """{ "code": "firewood" }"""),
        })
        {
            // Each type file lands in the game domain at its path, such as
            // game:blocktypes/wood/barrel.json.
            assets.Texts["game:" + file + ".json"] = json;
        }
    }

    internal static ServerCoreAPI Server => Game.Started.ServerApi;
    internal static ClientCoreAPI Client => Game.Started.ClientApi;
    /// <summary>
    /// Static counters advanced by NewPos and the player helpers, so no two calls share a position
    /// or player id.
    /// </summary>
    internal static int nextX = 3000;
    internal static int nextId = 700;

    /// <summary>
    /// The counter is increased before use, so the first position is (3008, 1, 0). Stepping by 8
    /// leaves room for Forge's anvil at x + 1.
    /// </summary>
    internal static BlockPos NewPos() => new(nextX += 8, 1, 0);

    /// <summary>
    /// Selects the block with the hit at the centre of its top face.
    /// </summary>
    internal static BlockSelection Sel(BlockPos pos, int box = 0) => new() { Position = pos, HitPosition = new Vec3d(0.5, 1, 0.5), SelectionBoxIndex = box };

    // A fresh player that the other tests don't see among the online players.
    internal static ServerPlayer NewPlayer(string name, EnumGameMode mode = EnumGameMode.Survival)
    {
        // The uid is the name plus the id, for example "Owner701".
        var player = new ServerPlayer(Server.Server, name + ++nextId, name, nextId);
        player.WorldData.CurrentGameMode = mode;
        // Removing the player from Players, LoadedEntities and Clients keeps them from being
        // online. The nearby-owner test adds its owner back to Players to count as present.
        Server.Server.Players.Remove(player);
        Server.Server.LoadedEntities.Remove(nextId);
        Server.Server.Clients.TryRemove(nextId, out _);
        return player;
    }

    internal static ClientPlayer NewClientPlayer()
    {
        var player = new ClientPlayer(Client.Client, "visitor" + ++nextId, "Visitor", nextId);
        Client.Client.Players.Remove(player);
        Client.Client.LoadedEntities.Remove(nextId);
        return player;
    }

    internal static ItemStack Stack(string code, int size = 1) => Game.Stack(Server.World, code, size);

    /// <summary>
    /// Without a player the block is set directly and its station has no owner. With one it goes
    /// through TryPlaceBlock, which makes that player the owner.
    /// </summary>
    internal static BlockEntity Place(string code, BlockPos pos, IPlayer? byPlayer = null)
    {
        Block block = Server.World.GetBlock(new AssetLocation(code));
        string? failure = null;
        if (byPlayer == null) Server.World.BlockAccessor.SetBlock(block.Id, pos);
        else block.TryPlaceBlock(Server.World, byPlayer, new ItemStack(block), Sel(pos), ref failure);
        return Server.World.BlockAccessor.GetBlockEntity(pos);
    }

    internal static BEBehaviorOwnedStation Station(BlockEntity be) => be.GetBehavior<BEBehaviorOwnedStation>();

    /// <summary>
    /// Wears by the whole maximum durability, leaving 0, which is the broken state.
    /// </summary>
    internal static void Broken(BlockEntity be) => Station(be).WearBy(Station(be).MaxDurability);

    /// <summary>
    /// Rounded to 3 decimals so float error doesn't spoil exact comparisons. For example, 1024 −
    /// 1023.75 gives 0.25.
    /// </summary>
    internal static float Worn(BlockEntity be) => MathF.Round(Station(be).MaxDurability - Station(be).Durability, 3);

    // The server sends the block and its block entity's state to the client.
    internal static void OnClient(BlockPos pos)
    {
        BlockEntity server = Server.World.BlockAccessor.GetBlockEntity(pos);
        Client.World.BlockAccessor.SetBlock(Client.World.GetBlock(server.Block.Code).Id, pos);
        var tree = new TreeAttribute();
        server.ToTreeAttributes(tree);
        Client.World.BlockAccessor.GetBlockEntity(pos).FromTreeAttributes(tree, Client.World);
    }

    // Two firewood in the barrel become a stone.
    internal static bool Craft(BlockEntityBarrel barrel)
    {
        barrel.Inventory[0].Itemstack = Stack("game:firewood", 2);
        var recipe = new BarrelRecipe { Ingredients = [new() { Code = new AssetLocation("game:firewood"), StackSize = 2 }], Output = new() { ResolvedItemstack = Stack("game:stone-granite") } };
        // Returns false when the barrel refuses the craft, as a broken barrel does.
        return recipe.TryCraftNow(Server, 0, [barrel.Inventory[0], barrel.Inventory[1]]);
    }

    /// <summary>
    /// The mod's language keys all live under the lhbalancesync: domain.
    /// </summary>
    internal static string L(string key, params object[] args) => Lang.Get("lhbalancesync:" + key, args);

    internal static bool Interact(IPlayer player, BlockSelection sel, IWorldAccessor? world = null) =>
        (world ??= Server.World).BlockAccessor.GetBlock(sel.Position).OnBlockInteractStart(world, player, sel);

    // The hover text the game shows under the block's name.
    internal static string[] Info(BlockEntity be, IPlayer forPlayer) =>
        be.Block.GetPlacedBlockInfo(Server.World, be.Pos, forPlayer).Split('\n', StringSplitOptions.RemoveEmptyEntries);

    internal static ItemStack[] Drops(BlockPos pos) => Server.Server.LoadedEntities.Values.OfType<EntityItem>()
        .Where(item => item.Pos.AsBlockPos.Equals(pos)).Select(item => item.Itemstack).ToArray();

    [Fact]
    public void PlacingAStationMakesThePlacerItsOwnerShownWithTheDurability()
    {
        var owner = NewPlayer("Owner");
        BlockEntity quern = Place("game:quern-granite", NewPos(), owner);

        // A non-owner sees the owner, 1024 of 1024, and a warning about non-owner wear.
        Assert.Equal([L("station-owner", "Owner"), L("station-durability", 1024, 1024),
            L("station-nonowner-wear")], Info(quern, NewPlayer("Visitor")));
        // The owner sees only two lines, without the non-owner wear warning.
        Assert.Equal(2, Info(quern, owner).Length);
        // The client shows the durability of the server's final type.
        OnClient(quern.Pos);
        Assert.Contains(L("station-durability", 1024, 1024), Client.World.BlockAccessor.GetBlock(quern.Pos).GetPlacedBlockInfo(Client.World, quern.Pos, NewClientPlayer()));

        // A barrel, a liquid container, shows it through the block rather than its block entity.
        Assert.Equal([L("station-owner", "Owner"), L("station-durability", 64, 64)], Info(Place("game:barrel", NewPos(), owner), owner));
    }

    [Fact]
    public void TheFirstNonCreativeUserClaimsAnUnownedStation()
    {
        var bellows = (BlockEntityBellows)Place("game:bellows", NewPos());
        var creative = NewPlayer("Creative", EnumGameMode.Creative);
        var user = NewPlayer("User");

        // A creative player's use works but claims nothing, so the station still shows no owner.
        Assert.True(bellows.Interact(creative));
        Assert.Equal(L("station-noowner"), Info(bellows, user)[0]);
        Assert.True(bellows.Interact(user));

        Assert.Equal(L("station-owner", "User"), Info(bellows, user)[0]);
        // The claiming player gets exactly one message, naming the station.
        Assert.Equal(L("station-claimed", bellows.Block.GetPlacedBlockName(Server.World, bellows.Pos)), Assert.Single(user.Messages).Message);
    }

    [Fact]
    public void WithLockUseANonOwnerIsRefusedAndToldWhoOwnsIt()
    {
        var pos = NewPos();
        Place("game:quern-granite", pos, NewPlayer("Owner"));
        StationRules.Config.LockUse = true;
        try
        {
            Assert.False(Interact(NewPlayer("Visitor"), Sel(pos)));
            OnClient(pos);
            Assert.False(Interact(NewClientPlayer(), Sel(pos), Client.World));
            // The client refusal raises an error that names the owner.
            Assert.Equal(("lhbalancesync-station-notowner", L("station-notowner", "Owner")), Client.IngameErrors[^1]);
        }
        finally
        {
            // Reset in finally because Config is shared by every test.
            StationRules.Config.LockUse = false;
        }
        // With LockUse off again, a non-owner may use the station.
        Assert.True(Interact(NewPlayer("Visitor"), Sel(pos)));
    }

    [Fact]
    public void EachStationWearsOnceOnUse()
    {
        var owner = NewPlayer("Owner");
        var anvil = (BlockEntityAnvil)Place("game:anvil-copper", NewPos(), owner);
        anvil.WorkItemStack = Stack("game:ingot-copper");
        anvil.OnUseOver(owner, new Vec3i(), Sel(anvil.Pos));

        var barrel = (BlockEntityBarrel)Place("game:barrel", NewPos(), owner);
        Interact(owner, Sel(barrel.Pos));
        Assert.True(Craft(barrel));

        var bellows = (BlockEntityBellows)Place("game:bellows", NewPos(), owner);
        bellows.Interact(owner);

        var press = (BlockEntityFruitPress)Place("game:fruitpress", NewPos(), owner);
        press.MashSlot.Itemstack = Stack("game:firewood");
        press.juiceableLitresLeft = 2;
        // One press with 2 litres left wears 16, and the second, dry press adds nothing.
        press.OnReceivedClientPacket(owner, 1002, null);
        press.juiceableLitresLeft = 0; // pressed dry: no more wear
        press.OnReceivedClientPacket(owner, 1002, null);

        var (helve, _) = Forge(owner, "copper", "copper");
        helve.onEvery25ms(0.025f);

        var quern = (BlockEntityQuern)Place("game:quern-granite", NewPos(), owner);
        quern.InputSlot.Itemstack = Stack("game:stone-granite", 2);
        quern.quantityPlayersGrinding = 1;
        quern.playersGrinding[owner.PlayerUID] = 0;
        quern.grindInput();

        var pulverizer = Pulverizer(owner);
        pulverizer.OnServerTick(1f);

        // Owner by hand: WearPerUse; machine-driven with the owner away: × (1 + NonOwnerWear + AutomationWear).
        Assert.Equal([1f, 1f, 0.25f, 16f, 0.135f, 0.25f, 1.2f], [Worn(anvil), Worn(barrel), Worn(bellows), Worn(press), Worn(helve), Worn(quern), Worn(pulverizer)]);
    }

    // A turning pulverizer with a stone under its left pounder.
    internal static BEPulverizer Pulverizer(IPlayer owner)
    {
        var pulverizer = (BEPulverizer)Place("game:pulverizerframe", NewPos(), owner);
        // A left pounder and a stone in slot 0 give the turning network (speed 1) something to
        // crush.
        pulverizer.hasLPounder = true;
        pulverizer.Inventory[0].Itemstack = Stack("game:stone-granite");
        pulverizer.GetBehavior<BEBehaviorMPPulverizer>().Network = new MechanicalNetwork { Speed = 1, AngleRad = 1f };
        return pulverizer;
    }

    // A helve hammer with a head of one metal beside an anvil holding a work item of the other.
    internal static (BEHelveHammer, BlockEntityAnvil) Forge(IPlayer owner, string head, string work)
    {
        var pos = NewPos();
        var helve = (BEHelveHammer)Place("game:helvehammerbase", pos, owner);
        // The anvil is placed at x + 1 so the helve hammer strikes its work item.
        var anvil = (BlockEntityAnvil)Place("game:anvil-copper", new BlockPos(pos.X + 1, pos.Y, pos.Z), owner);
        helve.HammerStack = Stack("game:helvehammer-" + head);
        anvil.WorkItemStack = Stack("game:ingot-" + work);
        return (helve, anvil);
    }

    [Fact]
    public void NonOwnerAndMachineUseWearMoreUnlessTheOwnerIsNear()
    {
        var owner = NewPlayer("Owner");
        var quern = (BlockEntityQuern)Place("game:quern-granite", NewPos(), owner);
        quern.InputSlot.Itemstack = Stack("game:stone-granite", 5);
        quern.quantityPlayersGrinding = 1;
        quern.playersGrinding["someone-else"] = 0;
        quern.grindInput();
        // Someone else grinding wears 0.5, twice the owner's 0.25 by hand.
        Assert.Equal(0.5f, Worn(quern));

        quern.quantityPlayersGrinding = 0;
        quern.playersGrinding.Clear();
        quern.grindInput();
        // With nobody grinding, the machine-driven grind adds 0.75 (1.25 in all).
        Assert.Equal(1.25f, Worn(quern));

        Server.Server.Players.Add(owner);
        try
        {
            (owner.Entity.Pos.X, owner.Entity.Pos.Y, owner.Entity.Pos.Z) = (quern.Pos.X + 10, 1, 0);
            // Runs the station behaviour's own tick listener once so it notices the owner 10
            // blocks away. Single requires that it registered exactly one.
            Server.ServerEvent.TickListeners.Values.Single(listener => listener.Handler.Target == Station(quern)).Handler(1f);
            quern.grindInput();
            // With the owner near, the same machine-driven grind adds only 0.5.
            Assert.Equal(1.75f, Worn(quern));
        }
        finally
        {
            Server.Server.Players.Remove(owner);
        }
    }

    [Fact]
    public void HelveHammerWearGrowsWithTheTierGapToItsWork()
    {
        var metals = Server.ModLoader.GetModSystem<SurvivalCoreSystem>().metalsByCode;
        metals["copper"] = new MetalPropertyVariant { Code = "copper", Tier = 2 };
        metals["iron"] = new MetalPropertyVariant { Code = "iron", Tier = 4 };
        var (helve, _) = Forge(NewPlayer("Owner"), "copper", "iron");
        // The tier gap of 2 comes from the tiers set into metalsByCode above.
        helve.onEvery25ms(0.025f);

        // A tier 2 head on tier 4 work: 1 + HelveTierWear × 2 times a plain strike's 0.135.
        Assert.Equal(3 * 0.135f, Worn(helve), 0.001f);
    }

    [Fact]
    public void AtZeroDurabilityTheStationBreaksWithASoundAndLocksItsInventory()
    {
        var owner = NewPlayer("Owner");
        var quern = (BlockEntityQuern)Place("game:quern-granite", NewPos(), owner);
        int sounds = Server.Server.PlayedSounds.Count;

        Broken(quern);

        Assert.True(Station(quern).Broken);
        Assert.True(quern.Inventory.PutLocked);
        // Exactly one new sound is played at the break.
        Assert.Equal(new AssetLocation("sounds/effect/toolbreak"), Assert.Single(Server.Server.PlayedSounds.Skip(sounds)));
        // The broken line names the mason kit needed, and the durability line is gone.
        Assert.Equal([L("station-broken", L("item-repairkit-mason")), L("station-owner", "Owner")], Info(quern, owner));
    }

    [Fact]
    public void BrokenWorkshopStationsRefuseTheirWork()
    {
        var user = NewPlayer("User");
        var (helve, anvil) = Forge(user, "copper", "copper");
        Broken(anvil);
        // Empty-handed use of a broken anvil is still handled, but with a hammer in hand it is
        // refused.
        Assert.True(Interact(user, Sel(anvil.Pos)));
        user.InventoryManager.ActiveHotbarSlot.Itemstack = Stack("game:hammer-copper");
        Assert.False(Interact(user, Sel(anvil.Pos)));
        anvil.OnUseOver(user, new Vec3i(), Sel(anvil.Pos));
        helve.onEvery25ms(0.025f);
        // Neither a hand strike nor a helve strike consumes the work item on a broken anvil.
        Assert.NotNull(anvil.WorkItemStack);

        var barrel = (BlockEntityBarrel)Place("game:barrel", NewPos(), user);
        Broken(barrel);
        Assert.False(Craft(barrel));
        Assert.False(barrel.GetCanSeal());
        barrel.SealBarrel();
        Assert.False(barrel.Sealed);
        Assert.Equal(0, ((BlockBarrel)barrel.Block).TryPutLiquid(barrel.Pos, Stack("game:firewood"), 1f));
        StationRules.Config.BrokenPerishRate = 3f;
        float perishRate = ((InventoryGeneric)barrel.Inventory).GetTransitionSpeedMul(EnumTransitionType.Perish, barrel.Inventory[0].Itemstack);
        // The rate is read while set to 3 and the shared config restored before the assertion, so
        // a failing assertion cannot leave it changed.
        StationRules.Config.BrokenPerishRate = 1f;
        Assert.Equal(3f, perishRate);

        var bellows = (BlockEntityBellows)Place("game:bellows", NewPos(), user);
        Broken(bellows);
        Assert.False(bellows.Interact(user));

        var press = (BlockEntityFruitPress)Place("game:fruitpress", NewPos(), user);
        Broken(press);
        press.CanUnscrew = true;
        // On a broken press the screw can only be undone: handled while CanUnscrew is true, and
        // refused otherwise.
        Assert.True(press.OnBlockInteractStart(user, Sel(press.Pos), EnumFruitPressSection.Screw, true));
        press.CanUnscrew = false;
        Assert.False(press.OnBlockInteractStart(user, Sel(press.Pos), EnumFruitPressSection.Screw, true));
    }

    [Fact]
    public void BrokenMachinesStopAndRest()
    {
        var user = NewPlayer("User");
        var (helve, anvil) = Forge(user, "copper", "copper");
        helve.mptoggle = new BEBehaviorMPToggle(helve) { Network = new MechanicalNetwork { AngleRad = 1f } };
        Broken(helve);
        // A broken helve hammer rests at this fixed angle and strikes no more.
        Assert.Equal(0.046875f, helve.Angle);
        Assert.False(Interact(user, Sel(helve.Pos)));
        helve.onEvery25ms(0.025f);
        Assert.NotNull(anvil.WorkItemStack);

        var quern = (BlockEntityQuern)Place("game:quern-granite", NewPos(), user);
        quern.quantityPlayersGrinding = 1;
        Broken(quern);
        Assert.Equal(0f, quern.GrindSpeed);
        // Box 1 of the quern is refused once broken, while box 0 is still handled.
        Assert.False(Interact(user, Sel(quern.Pos, 1)));
        Assert.True(Interact(user, Sel(quern.Pos, 0)));

        var pulverizer = Pulverizer(user);
        Broken(pulverizer);
        pulverizer.OnServerTick(1f);
        // The broken pulverizer crushes nothing, keeping its one stone, and its angle stays at 0.
        Assert.Equal(1, pulverizer.Inventory[0].StackSize);
        Assert.Equal(0f, pulverizer.GetBehavior<BEBehaviorMPPulverizer>().AngleRad);
    }

    [Fact]
    public void HoldingHammerAndKitOnABrokenStationRepairsIt()
    {
        var owner = NewPlayer("Owner");
        var barrel = Place("game:barrel", NewPos(), owner);
        var sel = Sel(barrel.Pos);
        Broken(barrel);
        var hammer = owner.Entity.RightHandItemSlot = new DummySlot(Stack("game:hammer-copper"));
        var kits = owner.Entity.LeftHandItemSlot = new DummySlot(Stack("lhbalancesync:repairkit-carpenter", 2));
        CollectibleObject tool = hammer.Itemstack.Collectible;
        var handling = EnumHandHandling.NotHandled;

        // The broken barrel declines the click so the held hammer can start the repair.
        Assert.False(Interact(owner, sel)); // the barrel leaves the click to the hammer
        tool.OnHeldInteractStart(hammer, owner.Entity, sel, null, true, ref handling);
        // Let go at 1 s, short of the kit's 3 s, the repair does not complete.
        tool.OnHeldInteractStop(1f, hammer, owner.Entity, sel, null); // let go before the kit's 3 s
        Assert.True(Station(barrel).Broken);
        tool.OnHeldInteractStart(hammer, owner.Entity, sel, null, true, ref handling);
        Assert.True(tool.OnHeldInteractStep(1f, hammer, owner.Entity, sel, null));
        Assert.Equal(new AssetLocation("game:sounds/block/planks"), Server.Server.PlayedSounds[^1]);
        // Moving the server clock on 3000 ms is what lets the next step finish the repair.
        Server.Server.ElapsedMilliseconds += 3000;
        // The step at 3 s returns false to end the hold, and the stop that follows completes it.
        Assert.False(tool.OnHeldInteractStep(3f, hammer, owner.Entity, sel, null));
        tool.OnHeldInteractStop(3f, hammer, owner.Entity, sel, null);

        Assert.False(Station(barrel).Broken);
        Assert.Equal(64f, Station(barrel).Durability);
        Assert.Equal(1, kits.StackSize);
        // One kit is used (2 → 1), and the hammer loses 50 of its 400 durability.
        Assert.Equal(350, tool.GetRemainingDurability(hammer.Itemstack));
        Assert.Equal(L("repair-done"), owner.Messages[^1].Message);
    }

    [Fact]
    public void AWrongKitAPartOrAnUndamagedStationIsNotRepaired()
    {
        var barrel = NewPos();
        var quern = NewPos();
        var part = NewPos();
        Broken(Place("game:barrel", barrel, NewPlayer("Owner")));
        Place("game:quern-granite", quern);
        Place("game:toggle", part);
        var player = NewClientPlayer();
        var hammer = player.Entity.RightHandItemSlot = new DummySlot(Game.Stack(Client.World, "game:hammer-copper"));
        var kit = player.Entity.LeftHandItemSlot = new DummySlot(Game.Stack(Client.World, "lhbalancesync:repairkit-mason"));

        // Syncs the block to the client, starts a held interaction there and returns the last
        // client error. Every case is expected to prevent the default action.
        string Try(BlockPos pos, ItemSlot held)
        {
            OnClient(pos);
            var handling = EnumHandHandling.NotHandled;
            held.Itemstack.Collectible.OnHeldInteractStart(held, player.Entity, Sel(pos), null, true, ref handling);
            Assert.Equal(EnumHandHandling.PreventDefault, handling);
            return Client.IngameErrors[^1].Text;
        }

        // The broken barrel needs a carpenter kit, not the mason kit.
        Assert.Equal(L("repair-wrongkit", L("item-repairkit-carpenter")), Try(barrel, hammer));
        // The toggle is a plain block entity with no station, so it counts as a part.
        Assert.Equal(L("repair-part"), Try(part, hammer));
        Assert.Equal(L("repair-notneeded"), Try(quern, hammer));
        // With the kit in hand the station leaves the click to the kit, which tells how to repair.
        player.InventoryManager.ActiveHotbarSlot.Itemstack = kit.Itemstack;
        Assert.False(Interact(player, Sel(quern), Client.World));
        // The kit's own held interaction then gives the how-to text.
        Assert.Equal(L("repair-howto"), Try(quern, player.InventoryManager.ActiveHotbarSlot));
    }

    // Worn by 10 of 64 the barrel drops with 54 left, less CaptureDamage × 64 (rounded up) for a thief; broken, its remains.
    [Fact]
    public void BreakingAStationDropsItKeepingItsDurabilityOrItsRemainsOnceBroken()
    {
        var owner = NewPlayer("Owner");
        // Each call places a fresh barrel at a fresh position, so its one drop is found alone. The
        // result pairs the stack's text with its remaining durability.
        string Dropped(float wear, IPlayer breaker)
        {
            var barrel = Place("game:barrel", NewPos(), owner);
            Station(barrel).WearBy(wear);
            Server.World.BlockAccessor.BreakBlock(barrel.Pos, breaker);
            var drop = Assert.Single(Drops(barrel.Pos));
            return drop + " " + drop.Collectible.GetRemainingDurability(drop);
        }

        // 51 means the thief's loss of CaptureDamage × 64, rounded up, came to 3. The fully worn
        // barrel yields 2 firewood instead of itself.
        Assert.Equal(["1x game:barrel 54", "1x game:barrel 51", "2x game:firewood 0"], [Dropped(10, owner), Dropped(10, NewPlayer("Thief")), Dropped(64, owner)]);
    }

    [Fact]
    public void AdminCommandsWearAndRepairTheStationInViewAndRefuseOtherwise()
    {
        var admin = NewPlayer("Admin");
        admin.Privileges.Add(Privilege.controlserver);
        var quern = Place("game:quern-granite", NewPos(), admin);
        var player = NewPlayer("Player");
        player.CurrentBlockSelection = Sel(quern.Pos);
        var command = Server.ChatCommands.Commands["station"];
        var caller = new Caller { Player = admin };

        // Without a block in view even the admin's command errors. The non-admin errors too, and
        // the durability stays at 1024.
        Assert.Equal(EnumCommandStatus.Error, command.Execute(caller, "damage", "40").Status);
        Assert.Equal(EnumCommandStatus.Error, command.Execute(new Caller { Player = player }, "damage", "40").Status);
        Assert.Equal(1024f, Station(quern).Durability);

        admin.CurrentBlockSelection = Sel(quern.Pos);
        // "damage 40" leaves 614.4 of 1024 (40% of it gone), shown as 615.
        Assert.EndsWith("615 / 1024", command.Execute(caller, "damage", "40").StatusMessage);
        Assert.Equal(EnumCommandStatus.Success, command.Execute(caller, "repair").Status);
        Assert.Equal(1024f, Station(quern).Durability);
        command.Execute(caller, "damage");
        // Without an amount, damage leaves 1% of 1024, that is 10.24.
        Assert.Equal(10.24f, Station(quern).Durability, 0.01f);
    }

    [Fact]
    public void ConfiguredStationBlocksGetTheirMaxDurability()
    {
        // Each station's maximum durability, listed in the same order as the codes below.
        Assert.Equal([512, 64, 1024, 1024, 1024, 1024, 2048],
            new[] { "anvil-copper", "barrel", "bellows", "fruitpress", "helvehammerbase", "quern-granite", "pulverizerframe" }
                .Select(code => Server.World.GetBlock(new AssetLocation("game", code)).Durability));
    }
}
