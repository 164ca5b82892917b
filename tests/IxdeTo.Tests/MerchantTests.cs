/*
 * Tests of the tailor class. A tailor's backpack gets pouch slots that are saved outside the bag.
 * Pouch contents are dropped on death or class change, or captured into a corpse, and a tailor at
 * the controls rides and sails faster. Join sets up a server player with a backpack inventory and
 * fires the join event. The tests then place items with Put and look for dropped entities by their
 * X coordinate. Each player test removes its player in a finally block so the shared server stays
 * clean.
 */
using canevents.src.EventManagers;
using CombatOverhaul.Integration;
using Dead;
using IxdeTo.Balance.Merchant;
using shipwright;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace IxdeTo.Tests;

public class MerchantTests
{
    /// <summary>
    /// Temporal gears are used as the test cargo in every pouch.
    /// </summary>
    private static Item Gear => (Item)Game.Started.ServerApi.World.GetItem(new AssetLocation("game", "gear-temporal"));

    // A player with a backpack inventory and that class joins the server.
    private static (ServerPlayer Player, InventoryPlayerBackpacks Backpack) Join(string uid, int clientId, string characterClass)
    {
        var api = Game.Started.ServerApi;
        ServerPlayer player = BalanceTests.Join(uid, clientId);
        // The backpack must be registered under "backpack" and the class set before the join event
        // fires, so that join handlers see both.
        var backpack = new InventoryPlayerBackpacks("backpack", uid, api) { Player = player };
        ((PlayerInventoryManager)player.InventoryManager).Inventories["backpack"] = backpack;
        player.Entity.WatchedAttributes.SetString("characterClass", characterClass);
        api.ServerEvent.TriggerPlayerJoin(player);
        return (player, backpack);
    }

    private static void Put(ItemSlot slot, ItemStack stack)
    {
        slot.Itemstack = stack;
        // Marking the slot dirty lets handlers that listen for slot changes react to the new item.
        slot.MarkDirty();
    }

    private static List<EntityItem> DroppedAt(double x) =>
        Game.Started.ServerApi.Server.LoadedEntities.Values.OfType<EntityItem>().Where(entity => entity.Pos.X == x).ToList();

    [Fact]
    public void ATailorsFourPouchSlotsSurviveAReloadOutsideTheBag()
    {
        var (player, backpack) = Join("merchant-1", 911, "tailor");
        try
        {
            Put(backpack[0], new ItemStack(Game.Started.ServerApi.World.GetItem(new AssetLocation("game", "linensack"))));
            // With a linen sack in slot 0, the backpack reaches twelve slots, and indices 4 to 7
            // are pouches.
            Assert.Equal(4 + 4 + 4, backpack.Count);
            Assert.All(Enumerable.Range(4, 4), index => Assert.IsType<ItemSlotPouch>(backpack[index]));

            Put(backpack[5], new ItemStack(Gear, 3));
            Put(backpack[8], new ItemStack(Gear, 1));
            // Dirtying the sack's slot makes the bag write its contents back into the sack's
            // attributes.
            backpack[0].MarkDirty();

            Assert.Equal(3, backpack[5].StackSize);
            Assert.Equal(1, backpack[8].StackSize);
            Assert.IsNotType<ItemSlotPouch>(backpack[8]);
            var inBag = backpack[0].Itemstack.Attributes.GetTreeAttribute("backpack").GetTreeAttribute("slots");
            // The sack stores a single entry, "slot-0", so the gear in pouch slot 5 is not written
            // into the bag.
            Assert.Equal(["slot-0"], inBag.Select(pair => pair.Key));
        }
        finally
        {
            BalanceTests.Leave(player);
        }
    }

    [Fact]
    public void PouchContentsDropAtTheFeetOnDeathAndOnLeavingTheClass()
    {
        var (player, backpack) = Join("merchant-2", 912, "tailor");
        try
        {
            Put(backpack[4], new ItemStack(Gear, 2));
            // DropAll must also empty the pouches, so every slot is checked afterwards.
            backpack.DropAll(new Vec3d(7001, 60, 7001));
            Assert.Equal([2], DroppedAt(7001).Select(entity => entity.Itemstack.StackSize));
            Assert.All(backpack, slot => Assert.True(slot.Empty));

            Put(backpack[4], new ItemStack(Gear, 5));
            player.Entity.Pos.X = 7002;
            // Changing the class away from tailor drops the pouch contents at the player's
            // position and shrinks the backpack back to its bag slots.
            player.Entity.WatchedAttributes.SetString("characterClass", "commoner");
            Assert.Equal([5], DroppedAt(7002).Select(entity => entity.Itemstack.StackSize));
            Assert.Equal(4, backpack.Count);
        }
        finally
        {
            // The dropped gears are despawned so later tests using DroppedAt on the shared server
            // do not find them.
            foreach (EntityItem dropped in DroppedAt(7001).Concat(DroppedAt(7002))) Game.Started.ServerApi.World.DespawnEntity(dropped, new EntityDespawnData());
            BalanceTests.Leave(player);
        }
    }

    [Fact]
    public void DeadPutsPouchContentsIntoTheCorpsesLooseInventory()
    {
        var api = Game.Started.ServerApi;
        var (player, backpack) = Join("merchant-3", 913, "tailor");
        try
        {
            Put(player.InventoryManager.ActiveHotbarSlot, new ItemStack(Gear, 1));
            Put(backpack[4], new ItemStack(Gear, 7));

            var captured = api.ModLoader.GetModSystem<DeadModSystem>().CaptureContents(player);

            var loose = new InventoryGeneric(0, "loose-check", api);
            loose.FromTreeAttributes(captured.GetTreeAttribute("deadlooseInv"));
            Assert.Equal(1, loose[0].StackSize);
            // The hotbar gear lands at index 0 and the pouch's seven gears at index 11 of the
            // corpse's loose inventory, and the pouch is emptied.
            Assert.Equal(7, loose[11].StackSize);
            Assert.True(backpack[4].Empty);
        }
        finally
        {
            BalanceTests.Leave(player);
        }
    }

    [Fact]
    public void OtherModsDoNotTreatPouchSlotsAsBagContents()
    {
        var api = Game.Started.ServerApi;
        var backpack = new InventoryPlayerBackpacks("backpack", "nobody", api);
        var pouch = new ItemSlotPouch(backpack, 0);
        var bagSlot = new ItemSlotBagContent(backpack, 0, 0, EnumItemStorageFlags.General);

        // Both checks must exclude pouches, or other mods would handle pouch items as bag
        // contents.
        Assert.False(PlayerInventoryBackup.IsBagContent(pouch));
        Assert.True(PlayerInventoryBackup.IsBagContent(bagSlot));
        Assert.False(HarmonyPatches.BagInventory_SaveSlotIntoBag(pouch));
        Assert.True(HarmonyPatches.BagInventory_SaveSlotIntoBag(bagSlot));
    }

    private static EntityPlayer Rider(string characterClass)
    {
        var rider = new EntityPlayer();
        rider.WatchedAttributes.SetString("characterClass", characterClass);
        return rider;
    }

    private static T Seat<T>(T vehicle, params (bool Controllable, Entity Passenger)[] seats) where T : Entity
    {
        // Each tuple becomes a seat with its controllable flag and passenger, and the boat or
        // horse speed bonus reads these seats.
        var seatable = new EntityBehaviorSeatable(vehicle)
        {
            Seats = seats.Select(seat => new EntitySeat { Config = { Controllable = seat.Controllable }, Passenger = seat.Passenger }).ToArray(),
        };
        vehicle.Behaviors.Add(seatable);
        return vehicle;
    }

    private static double Gallop(Entity horse)
    {
        var gait = new EntityBehaviorGait(horse);
        horse.Behaviors.Add(gait);
        // MoveSpeedModifier stays 1.0, so a speed bonus can only show up in the Z distance moved.
        gait.Move(1f);
        Assert.Equal(1.0, gait.MoveSpeedModifier);
        return horse.Pos.Z;
    }

    [Fact]
    public void ATailorAtTheControlsRidesAndSailsFaster()
    {
        Assert.Equal(1.15, Gallop(Seat(new Entity(), (true, Rider("tailor")))), 6);
        // The sailing bonus scales forward motion: 2 × 1.15 = 2.3. The next line checks that the
        // turning rate of 0.5 is unchanged.
        Assert.Equal(2.3, Seat(new EntityBoat { unfurlSails = true, ForwardSpeed = 2, AngularVelocity = 0.5 }, (true, Rider("tailor"))).SeatsToMotion(1f).X, 6);
        Assert.Equal(0.5, Seat(new EntityBoat { unfurlSails = true, ForwardSpeed = 2, AngularVelocity = 0.5 }, (true, Rider("tailor"))).SeatsToMotion(1f).Y, 6);
        Assert.Equal(2.3, Seat(new EntityShipwrightBoat { unfurlSails = true, ForwardSpeed = 2 }, (true, Rider("tailor"))).SeatsToMotion(1f).X, 6);
    }

    [Fact]
    public void OnlyATailorAtTheControlsUnderSailSpeedsUp()
    {
        Assert.Equal(1.0, Gallop(Seat(new Entity(), (true, Rider("commoner")))), 6);
        // A tailor in a seat without controls gives no bonus, even when a commoner is steering.
        Assert.Equal(1.0, Gallop(Seat(new Entity(), (false, Rider("tailor")), (true, Rider("commoner")))), 6);
        // With sails not unfurled, even a tailor at the controls keeps the plain speed of 2.0.
        Assert.Equal(2.0, Seat(new EntityBoat { ForwardSpeed = 2 }, (true, Rider("tailor"))).SeatsToMotion(1f).X, 6);
        Assert.Equal(2.0, Seat(new EntityShipwrightBoat { ForwardSpeed = 2 }, (true, Rider("tailor"))).SeatsToMotion(1f).X, 6);
    }
}
