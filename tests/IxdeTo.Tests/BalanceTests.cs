/*
 * Exercises the balance changes on the one started game in Game.Started. Each test builds players,
 * entities, block entities or items on its server, fires the game's event or calls the patched
 * method, and checks the numbers that come out. The server, calendar, item lists and static
 * configs belong to that shared game, so tests that change them put them back in a finally block.
 * Players come from Join with a uid and client id of their own and go through Leave afterwards.
 */
using System.Text;
using Dead;
using Dead.Behaviors;
using GlassMaking.GlassblowingTools;
using IndustrialStory;
using IxdeTo.Balance;
using IxdeTo.Core;
using Newtonsoft.Json.Linq;
using Toolsmith.ToolTinkering.Blocks;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;
using Vintagestory.Server;

namespace IxdeTo.Tests;

public class BalanceTests
{
    // Items of both worlds, loaded with the game's assets (Game.cs).
    internal static void AddContent(IWorldAccessor world)
    {
        // Both tools are added at 500; the simple tools test expects the shears read back at 1000
        // and the finishing chisel still at 500, so only the shears get doubled.
        world.Items.Add(new Item { Code = new AssetLocation("game", "shears-tinbronze"), Durability = 500 });
        world.Items.Add(new Item { Code = new AssetLocation("game", "chisel-finishing-tinbronze"), Durability = 500 });
        world.Items.Add(new Item { Code = new AssetLocation("game", "gear-temporal") });
        world.Items.Add(new Item { Code = new AssetLocation("game", "linensack"), Attributes = new JsonObject(JToken.Parse("""{ "backpack": { "quantitySlots": 4 } }""")) });
    }

    /// <summary>
    /// Each test passes its own uid and client id, and the uid fills both string arguments; the
    /// player must reach Leave in a finally block so later tests don't find it.
    /// </summary>
    public static ServerPlayer Join(string uid, int clientId) => new(Game.Started.ServerApi.Server, uid, uid, clientId);

    /// <summary>
    /// Takes the player out of the server's player list, its loaded entities by entity id and its
    /// connected clients by client id; TryRemove does nothing if that client id is not there.
    /// </summary>
    internal static void Leave(ServerPlayer player)
    {
        var server = Game.Started.ServerApi.Server;
        server.Players.Remove(player);
        server.LoadedEntities.Remove(player.Entity.EntityId);
        server.Clients.TryRemove(player.ClientId, out _);
    }

    /// <summary>
    /// Reads the modifier kept under the mod's "lhbalancesync:bodysize" key among the named stat's
    /// entries.
    /// </summary>
    private static float BodyStat(Entity entity, string stat) => entity.Stats.Values[stat]["lhbalancesync:bodysize"];

    [Fact]
    public void BodySizeIsClampedOnJoinAndScalesSpeedAndHealthPerTenth()
    {
        var player = Join("bodysize-1", 901);
        try
        {
            var attributes = player.Entity.WatchedAttributes;
            var health = new EntityBehaviorHealth(player.Entity);
            player.Entity.Behaviors.Add(health);
            attributes.SetFloat("entitySize", 1.5f);
            // The clamp and the stat modifiers are expected to come from this event's handler: 1.5
            // is brought down to the upper bound of 1.1.
            Game.Started.ServerApi.ServerEvent.TriggerPlayerNowPlaying(player);

            Assert.Equal(1.1f, attributes.GetFloat("entitySize"));
            // At 1.1, one tenth above 1, walk speed gains 0.06 and max health gains 2 points.
            Assert.Equal(0.06, BodyStat(player.Entity, "walkspeed"), 4);
            Assert.Equal(2, BodyStat(player.Entity, "maxhealthExtraPoints"), 4);

            // Health starts at the maximum for size 1.1; no event is fired again after the next
            // line, so the stats must follow the watched attribute change by itself.
            health.Health = health.MaxHealth;
            attributes.SetFloat("entitySize", 0.95f);
            // At 0.95, half a tenth below 1, the modifiers are half the per-tenth amounts and
            // negative, -0.03 and -1, and the lowered maximum pulls current health down to 14.
            Assert.Equal(-0.03, BodyStat(player.Entity, "walkspeed"), 4);
            Assert.Equal(-1, BodyStat(player.Entity, "maxhealthExtraPoints"), 4);
            Assert.Equal(14, health.Health, 4);
        }
        finally
        {
            Leave(player);
        }
    }

    [Fact]
    public void BodySizeLeavesPlayersAloneWhenDisabled()
    {
        var player = Join("bodysize-2", 902);
        // The config is swapped before the event fires, the point where the first test sees the
        // clamp happen.
        BodySize.Config = new BodySizeConfig { Enabled = false };
        try
        {
            player.Entity.WatchedAttributes.SetFloat("entitySize", 1.5f);
            Game.Started.ServerApi.ServerEvent.TriggerPlayerNowPlaying(player);

            Assert.Equal(1.5f, player.Entity.WatchedAttributes.GetFloat("entitySize"));
            // No stat may carry the body size key at all, not even a zero modifier.
            Assert.DoesNotContain(player.Entity.Stats.Values.Values, codes => codes.ContainsKey("lhbalancesync:bodysize"));
        }
        finally
        {
            // BodySize.Config is static and read by the other body size test, so a default one
            // goes back.
            BodySize.Config = new BodySizeConfig();
            Leave(player);
        }
    }

    [Fact]
    public void AnEmptyCorpseRotsAwayADayAfterItWasFoundEmpty()
    {
        var api = Game.Started.ServerApi;
        var calendar = (GameCalendar)api.World.Calendar;
        // Calendar hours are moved by setting TotalHours and set back to this start in finally,
        // since the calendar belongs to the shared world.
        double start = calendar.TotalHours;
        var corpse = new Entity { EntityId = 903, World = api.World, Api = api };
        var contents = new EntityBehaviorDeadContents(corpse);
        var expire = new EntityBehaviorDeadExpire(corpse);
        corpse.Behaviors.AddRange([contents, expire]);
        // The value AdvanceRot is expected to return once the corpse has lain empty for a full
        // day, derived from the configured expire days.
        double rotten = expire.TargetRotHours(api.ModLoader.GetModSystem<DeadModSystem>().Config.BodyExpireDays);
        try
        {
            // The corpse is empty from the start, so this first call marks it found empty at hour
            // 0; rot grows by the given 1 per call.
            Assert.Equal(1, expire.AdvanceRot(1));
            calendar.TotalHours = start + 23;
            // 23 hours after the mark is short of a day, so rot only moves on to 2.
            Assert.Equal(2, expire.AdvanceRot(1));
            calendar.TotalHours = start + 24;
            // At exactly 24 hours rot jumps to the target instead of counting on.
            Assert.Equal(rotten, expire.AdvanceRot(1));

            // Contents coming back clear the mark: emptied again, the corpse waits another day.
            contents.Inventory[0].Itemstack = new ItemStack(new Item { Code = new AssetLocation("game", "bone") });
            // With a bone in the slot rot still counts on to 4, and the empty mark is cleared.
            Assert.Equal(4, expire.AdvanceRot(1));
            contents.Inventory[0].Itemstack = null;
            // Emptied again, the call at hour 30 sets a new mark; at hour 53, 23 hours later, the
            // corpse is still short of a day and only reaches 6.
            calendar.TotalHours = start + 30;
            Assert.Equal(5, expire.AdvanceRot(1));
            calendar.TotalHours = start + 53;
            Assert.Equal(6, expire.AdvanceRot(1));
        }
        finally
        {
            calendar.TotalHours = start;
        }
    }

    [Fact]
    public void GlassblowingActionsAboveBronzeDropToTierThree()
    {
        var api = Game.Started.ServerApi;
        var pipe = new Item { Code = new AssetLocation("glassmaking", "blowpipe") };
        // Two uses on one blowpipe: tier 5 lies above bronze and tier 2 does not, so only the
        // first should change.
        ToolUse[] uses = [new ToolUse(pipe) { MinTier = 5 }, new ToolUse(pipe) { MinTier = 2 }];
        pipe.CollectibleBehaviors = uses;
        // Added so the mod system's pass over the items finds the pipe, and removed in finally;
        // the assertion reads the ToolUse objects held in uses, which remain after removal.
        api.World.Items.Add(pipe);
        try
        {
            api.ModLoader.GetModSystem<GlassBronzeTools>().AssetsFinalize(api);
        }
        finally
        {
            api.World.Items.Remove(pipe);
        }

        // 5 is lowered to 3 and 2 is left as it was.
        Assert.Equal([3, 2], uses.Select(use => use.MinTier));
    }

    /// <summary>
    /// A null tier sets no "tier" variant at all, giving a rotor without a tier.
    /// </summary>
    private static BEBehaviorWindmillRotor Rotor(string tier, double wind)
    {
        var block = new Block();
        if (tier != null) block.Variant["tier"] = tier;
        return new BEBehaviorWindmillRotor(new BlockEntity { Block = block }) { windSpeed = wind };
    }

    [Fact]
    public void WindmillsAndWaterWheelsFollowThePowerSettings()
    {
        // Expected speeds: metal gives 1.25 at wind 0.5 and 1.5 at wind 1, wood gives 0.75 at 0.5,
        // a rotor without a tier gives 0.9 at 1.
        Assert.Equal(1.25, Rotor("metal", 0.5).TargetSpeed, 4);
        Assert.Equal(1.5, Rotor("metal", 1).TargetSpeed, 4);
        Assert.Equal(0.75, Rotor("wood", 0.5).TargetSpeed, 4);
        Assert.Equal(0.9, Rotor(null, 1).TargetSpeed, 4);

        // Flow rate 1 gives speed 0.4 and torque factor 5; at 0.25 speed is 0.25, so speed does
        // not follow flow in proportion.
        var wheel = new BEBehaviorMPWaterWheel(new BlockEntity()) { flowRate = 1f };
        Assert.Equal(0.4, wheel.TargetSpeed, 4);
        Assert.Equal(5, wheel.TorqueFactor, 4);
        wheel.flowRate = 0.25f;
        Assert.Equal(0.25, wheel.TargetSpeed, 4);
    }

    [Fact]
    public void MechanicalPowerIsVanillaWhenDisabled()
    {
        // MechPower.Config is static; finally restores a default one for the power test above.
        MechPower.Config = new MechPowerConfig { Enabled = false };
        try
        {
            // With the mod off the metal rotor turns at the wind speed, 0.5, and the water wheel
            // gives 1 for both speed and torque.
            Assert.Equal(0.5, Rotor("metal", 0.5).TargetSpeed, 4);
            var wheel = new BEBehaviorMPWaterWheel(new BlockEntity()) { flowRate = 1f };
            Assert.Equal(1, wheel.TargetSpeed, 4);
            Assert.Equal(1, wheel.TorqueFactor, 4);
        }
        finally
        {
            MechPower.Config = new MechPowerConfig();
        }
    }

    [Fact]
    public void StackKilnTakesTwentyFourDaubAndSaysSo()
    {
        var api = Game.Started.ServerApi;
        var player = Join("kiln-1", 904);
        // The kiln entity goes straight into the block accessor's entity table at this position
        // and is taken out in finally; no block is set in the world.
        var pos = new BlockPos(9001, 50, 9001);
        var kiln = new BlockEntityStackKiln { Pos = pos, Api = api };
        var blocks = (BlockAccessor)api.World.BlockAccessor;
        blocks.BlockEntities[pos] = kiln;
        var block = new BlockStackKiln();
        var use = new BlockSelection { Position = pos };
        ItemSlot hand = player.InventoryManager.ActiveHotbarSlot;
        try
        {
            // Firewood with combustible properties counts as fuel; accepting it first means the
            // later loop waits only on daub.
            hand.Itemstack = new ItemStack(new Item { Code = new AssetLocation("game", "firewood"), CombustibleProps = new CombustibleProperties() });
            Assert.True(block.OnBlockInteractStart(api.World, player, use));
            // 30 daub in hand against the 24 the kiln needs, so 6 should remain.
            hand.Itemstack = new ItemStack(new Item { Code = new AssetLocation("game", "daub-raw") }, 30);
            Assert.True(block.OnBlockInteractStart(api.World, player, use));
            var info = new StringBuilder();
            kiln.GetBlockInfo(player, info);
            // After one daub the info shows 1 of 24 plus the requirement line, each ending in the
            // platform's newline.
            Assert.Equal($"Daub: 1/24{Environment.NewLine}Needs 24 daub to fire{Environment.NewLine}", info.ToString());

            // Fuel is in, so the kiln can be lit exactly when the 24th daub goes in, and takes no more.
            int more = 0;
            while (!kiln.CanIgnite() && block.OnBlockInteractStart(api.World, player, use)) more++;
            // The loop stops at whichever comes first, CanIgnite or a refused interaction, so 23
            // more proves the 24th daub is the one that makes the kiln ready; an early refusal
            // would show as a smaller count.
            Assert.Equal(23, more);
            Assert.True(kiln.CanIgnite());
            // A full kiln refuses more daub, leaving 30 - 24 = 6 in hand.
            Assert.False(block.OnBlockInteractStart(api.World, player, use));
            Assert.Equal(6, hand.StackSize);
        }
        finally
        {
            blocks.BlockEntities.Remove(pos);
            Leave(player);
        }
    }

    [Theory]
    [InlineData(0, 50)]
    [InlineData(30, 66)]
    [InlineData(90, 100)]
    public void ReforgingKeepsVoxelsByTheWorkpiecesHealth(int durability, int kept)
    {
        // 10 × 2 × 5 = 100 voxels, all set, and a max durability of 100, so the kept count reads
        // as a percentage.
        var workpiece = new ItemStack(new Item { Code = new AssetLocation("game", "axe-felling-iron"), Durability = 100 });
        workpiece.Attributes.SetInt("durability", durability);
        var bench = new BlockEntityWorkbench { Workpiece = workpiece, Voxels = new bool[10, 2, 5] };
        for (int x = 0; x < 10; x++)
            for (int y = 0; y < 2; y++)
                for (int z = 0; z < 5; z++)
                    bench.Voxels[x, y, z] = true;
        bench.Initialize(Game.Started.ServerApi);

        bench.InitiateReforgeAttempt();

        // Expected: durability 0 keeps 50 voxels, 30 keeps 66, 90 keeps all 100.
        Assert.Equal(kept, bench.Voxels.Cast<bool>().Count(voxel => voxel));
    }

    [Fact]
    public void SimpleToolsLastTwiceAsLongAndNeverHoldMoreThanTheirMax()
    {
        IWorldAccessor world = Game.Started.ServerApi.World;
        Item shears = world.GetItem(new AssetLocation("game", "shears-tinbronze"));
        Item finishing = world.GetItem(new AssetLocation("game", "chisel-finishing-tinbronze"));
        // Shears read back at 1000, twice the 500 they were added with; the finishing chisel keeps
        // 500.
        Assert.Equal(1000, shears.Durability);
        Assert.Equal(500, finishing.Durability);

        foreach (Item tool in new[] { shears, finishing })
        {
            var slot = new DummySlot(new ItemStack(tool));
            // 1500 lies above both tools' maxima.
            slot.Itemstack.Attributes.SetInt("durability", 1500);
            tool.DamageItem(world, null, slot);
            // The shears are first held to their max of 1000 and then lose one point, giving 999;
            // the finishing chisel just loses one, giving 1499.
            Assert.Equal(tool == shears ? 999 : 1499, slot.Itemstack.Attributes.GetInt("durability"));
        }
    }
}
