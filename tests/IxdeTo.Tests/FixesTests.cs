/*
 * Checks the mod's client and server corrections on the started game: the resync command and the
 * periodic phantom check, despawning the tracked entities of a dropped chunk, stray firearm
 * bullets, hens seeking traps, cooking recipe matching, the multiply info text, and the ownable
 * block behavior with its GUI tabs. Entity ids, and one chunk index, come from _nextId, so each
 * test's objects get ids no other test used. Server time is only moved forward, so rate limits
 * left by earlier tests have run out. The resync tests start by rebuilding the tracked entity set
 * of connected client 1 with FreshTracking.
 */
using System.Text;
using CombatOverhaul.Projectiles;
using Commercially.Common.Blocks.BlockEntityBehaviors;
using Commercially.Common.GUI;
using IxdeTo.Fixes;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace IxdeTo.Tests;

public class FixesTests
{
    /// <summary>
    /// The status the resync command is expected to return when it goes ahead.
    /// </summary>
    private const string Resynced = "Синхронизация с сервером...";
    /// <summary>
    /// Incremented before each use, so the first id handed out is 900001.
    /// </summary>
    private static long _nextId = 900_000;

    private static GameStarter G => Game.Started;
    /// <summary>
    /// The server's connected client 1; the dictionary indexer throws if it is not there.
    /// </summary>
    private static ConnectedClient Client => G.ServerApi.Server.Clients[1];
    private static List<string> Chat => G.ClientApi.ChatMessages;

    // Server time moves on past every earlier limit; the client's loaded entities are all tracked.
    private static HashSet<long> FreshTracking()
    {
        // 100 s is past both the 30 s resync wait and the 20 s check limit tested below.
        G.ServerApi.Server.ElapsedMilliseconds += 100_000;
        Client.TrackedEntities.Clear();
        Client.TrackedEntities.UnionWith(G.ClientApi.Client.LoadedEntities.Keys);
        // The live set is returned, so changes the test makes are seen by the server code.
        return Client.TrackedEntities;
    }

    /// <summary>
    /// Created after FreshTracking, this entity exists on the client only and stays untracked,
    /// which makes it a phantom.
    /// </summary>
    private static Entity ClientEntity()
    {
        var entity = new Entity { EntityId = ++_nextId, World = G.ClientApi.World };
        G.ClientApi.Client.LoadedEntities[entity.EntityId] = entity;
        return entity;
    }

    /// <summary>
    /// Calls the client command's handler directly with the client player as caller and returns its
    /// status message.
    /// </summary>
    private static string Resync() =>
        G.ClientApi.ChatCommands.Commands["resync"].Handler(new TextCommandCallingArgs { Caller = new Caller { Player = G.ClientPlayer } }).StatusMessage;

    // Runs the owner's tick listeners registered at that interval.
    private static void Tick(EventAPI events, Type owner, int intervalMs)
    {
        // ToList copies the listeners first, so a handler that adds or removes listeners can't
        // break the loop; the handler gets the interval in seconds, 60000 ms as 60.
        foreach (var (handler, interval) in events.TickListeners.Values.ToList())
        {
            if (handler.Method.DeclaringType == owner && interval == intervalMs) handler(intervalMs / 1000f);
        }
    }

    [Fact]
    public void ResyncDespawnsPhantomsAndResendsAllTracked()
    {
        var tracked = FreshTracking();
        Entity phantom = ClientEntity();
        // One tracked entity the client has, and one tracked id it lacks, to be sent again.
        tracked.UnionWith([ClientEntity().EntityId, ++_nextId]);
        // Afterwards only id 1 is expected to stay tracked, so each other tracked id counts as
        // resent.
        int resent = tracked.Count - 1;

        Assert.Equal(Resynced, Resync());

        Assert.Equal(EnumEntityState.Despawned, phantom.State);
        Assert.False(G.ClientApi.Client.LoadedEntities.ContainsKey(phantom.EntityId));
        Assert.Equal([1L], tracked);
        Assert.Equal($"Синхронизация: убрано фантомов — 1, заново получено — {resent}.", Chat[^1]);
        Assert.EndsWith($"Player: .resync — убрано фантомов 1, дослано {resent}", ((Logger)G.ServerApi.Logger).Lines[^1]);
    }

    [Fact]
    public void SecondResyncWithin30SecondsIsRefusedWithTimeLeft()
    {
        var tracked = FreshTracking();
        // This first resync starts the 30 s wait.
        Resync();
        long missing = ++_nextId;
        tracked.Add(missing);
        // 12.3 s later there are 30 - 12.3 = 17.7 s left, shown rounded up as 18.
        G.ServerApi.Server.ElapsedMilliseconds += 12_300;

        Resync();

        Assert.Equal("Синхронизацию можно повторить через 18 с.", Chat[^1]);
        // The refused resync did nothing, so the missing id is still tracked.
        Assert.Contains(missing, tracked);
    }

    [Fact]
    public void AutoCheckResendsOnlyMissingAtMostOncePer20Seconds()
    {
        var tracked = FreshTracking();
        Entity phantom = ClientEntity();
        long missing = ++_nextId;
        tracked.Add(missing);
        int kept = tracked.Count - 1;
        int chat = Chat.Count;
        var clientEvents = G.ClientApi.ClientEvent;

        // The check registered at 60 s despawns the phantom and drops only the missing id from
        // tracking, keeping the rest.
        Tick(clientEvents, typeof(PhantomResyncSystem), 60_000);
        Assert.Equal(EnumEntityState.Despawned, phantom.State);
        Assert.Equal(kept, tracked.Count);
        Assert.DoesNotContain(missing, tracked);

        tracked.Add(missing);
        // 19 s after the check is inside the 20 s limit, so the missing id stays.
        G.ServerApi.Server.ElapsedMilliseconds += 19_000;
        Tick(clientEvents, typeof(PhantomResyncSystem), 60_000);
        Assert.Contains(missing, tracked);

        // 21 s after the first check it runs again; neither run writes a chat line.
        G.ServerApi.Server.ElapsedMilliseconds += 2_000;
        Tick(clientEvents, typeof(PhantomResyncSystem), 60_000);
        Assert.DoesNotContain(missing, tracked);
        Assert.Equal(chat, Chat.Count);
    }

    [Fact]
    public void DroppedChunkDespawnsItsTrackedEntitiesInOnePacket()
    {
        var server = G.ServerApi.Server;
        Entity near = new() { EntityId = ++_nextId }, other = new() { EntityId = ++_nextId };
        Entity roaming = new() { EntityId = ++_nextId, AllowOutsideLoadedRange = true }, untracked = new() { EntityId = ++_nextId };
        // A fresh index no other chunk uses.
        long chunk = ++_nextId;
        server.WorldMap.Chunks[chunk] = new ServerChunk { Entities = [near, roaming, Client.Entityplayer, untracked, other], EntitiesCount = 5 };
        Client.TrackedEntities.UnionWith([near.EntityId, other.EntityId, roaming.EntityId, 1]);
        int sent = server.SentPackets.Count;

        // Dropped twice; only one packet may come out.
        Client.RemoveChunkSent(chunk);
        Client.RemoveChunkSent(chunk);

        var (clientId, packet) = Assert.Single(server.SentPackets.Skip(sent));
        Assert.Equal(1, clientId);
        // Only the tracked entities that may not roam are listed, in chunk order; the roaming one,
        // the untracked one and id 1 are left out, and both entries carry the same reason.
        Assert.Equal([near.EntityId, other.EntityId], packet.EntityDespawn.EntityId);
        Assert.Equal([2, 2], packet.EntityDespawn.DespawnReason);
        Assert.DoesNotContain(near.EntityId, Client.TrackedEntities);
        Assert.Contains(roaming.EntityId, Client.TrackedEntities);
        Assert.Contains(1L, Client.TrackedEntities);
    }

    /// <summary>
    /// Builds a projectile shot by entity 1 at x and height 100, puts it among the server's loaded
    /// entities and fires the spawn event so the mod's handler sees it; the domain gives a firearm
    /// bullet or, with "game", a plain projectile.
    /// </summary>
    private static ProjectileEntity Bullet(int x, EnumEntityState state = EnumEntityState.Active, bool stuck = false, string domain = "maltiezfirearms")
    {
        var sapi = G.ServerApi;
        var bullet = new ProjectileEntity
        {
            EntityId = ++_nextId, World = sapi.World, Api = sapi, State = state, ShooterId = 1, Stuck = stuck,
            Code = new AssetLocation(domain, "bullet-lead"),
            Properties = new EntityProperties { Class = "CombatOverhaul:Projectile" },
        };
        bullet.ServerPos.X = x;
        bullet.ServerPos.Y = 100;
        sapi.Server.LoadedEntities[bullet.EntityId] = bullet;
        sapi.ServerEvent.TriggerEntitySpawn(bullet);
        return bullet;
    }

    [Fact]
    public void StrayBulletsAreDespawnedAndTheShooterToldOnce()
    {
        var sapi = G.ServerApi;
        sapi.Server.ElapsedMilliseconds += 100_000;
        sapi.World.BlockAccessor.ExchangeBlock(0, new BlockPos(64_000, 100, 0));
        ProjectileEntity inactive = Bullet(64_001, EnumEntityState.Inactive), away = Bullet(96_000);
        // The inactive bullet and the one far out at 96000 should go; the stuck one and the one in
        // flight stay, and the inactive projectile of domain "game" is left alone.
        ProjectileEntity stuck = Bullet(96_001, stuck: true), flying = Bullet(64_002), arrow = Bullet(64_003, EnumEntityState.Inactive, domain: "game");
        int messages = G.ServerPlayer.Messages.Count;

        Tick(sapi.ServerEvent, typeof(StrayBullets), 500);

        Assert.Equal(EnumEntityState.Despawned, inactive.State);
        Assert.Equal(EnumEntityState.Despawned, away.State);
        Assert.Equal(EnumEntityState.Active, stuck.State);
        Assert.Equal(EnumEntityState.Active, flying.State);
        Assert.Equal(EnumEntityState.Inactive, arrow.State);
        // Two bullets despawned, yet the shooter gets one message.
        Assert.Equal("Ты промахнулся.", Assert.Single(G.ServerPlayer.Messages.Skip(messages)).Message);

        sapi.Server.ElapsedMilliseconds += 1_000;
        Bullet(96_002);
        Tick(sapi.ServerEvent, typeof(StrayBullets), 500);
        // A pass one second later that removes another bullet sends exactly one more message.
        Assert.Equal(messages + 2, G.ServerPlayer.Messages.Count);
    }

    /// <summary>
    /// A food point of interest that is not a trap.
    /// </summary>
    private class Trough(Vec3d at) : IAnimalFoodSource, IPointOfInterest
    {
        public Vec3d Position => at;
        public string Type => "food";
    }

    private static readonly Item Grain = new() { Code = new AssetLocation("game", "grain-spelt"), NutritionProps = new FoodNutritionProperties { FoodCategory = EnumFoodCategory.Grain } };

    private static BlockEntityAnimalTrap Trap(int x, bool baited = true) => new() { Pos = new BlockPos(x, 0, 0), Bait = baited ? new ItemStack(Grain) : null };

    /// <summary>
    /// The hen gets its own POI registry holding only the given points, and a grain diet that the
    /// traps' bait matches.
    /// </summary>
    private static (AiTaskSeekFoodAndEat Task, EntityBehaviorMultiply Multiply) Hen(float portionsEaten, params IPointOfInterest[] pois)
    {
        var hen = new EntityAgent { EntityId = ++_nextId, World = G.ServerApi.World, Api = G.ServerApi };
        var multiply = new EntityBehaviorMultiply(hen) { PortionsEaten = portionsEaten };
        hen.Behaviors.Add(multiply);
        var task = new AiTaskSeekFoodAndEat(hen) { porregistry = new POIRegistry(), Diet = new CreatureDiet { FoodCategories = [EnumFoodCategory.Grain] } };
        foreach (var poi in pois) task.porregistry.AddPOI(poi);
        return (task, multiply);
    }

    [Fact]
    public void FullHenSeeksOnlyTheNearestUsableTrap()
    {
        BlockEntityAnimalTrap failing = Trap(10), unbaited = Trap(15, baited: false), usable = Trap(20), further = Trap(30);
        // Three portions eaten makes a full hen, which is expected to seek only traps.
        var (task, multiply) = Hen(3, new Trough(new Vec3d(2, 0, 0)), further, failing, unbaited, usable);
        long now = G.ServerApi.World.ElapsedMilliseconds;
        // Four failures one second ago still bar this trap; the same count 61 s ago no longer
        // does.
        task.failedSeekTargets[failing] = new FailedAttempt { Count = 4, LastTryMs = now - 1000 };
        task.failedSeekTargets[usable] = new FailedAttempt { Count = 4, LastTryMs = now - 61_000 };

        Assert.True(task.ShouldExecute());
        // The trough at 2 is nearest but no trap, the trap at 10 failed lately and the one at 15
        // has no bait, so the one at 20 wins over the one at 30.
        Assert.Same(usable, task.targetPoi);
        Assert.True(task.ContinueExecute(0.1f));
        Assert.False(multiply.eatAnyway);
    }

    [Fact]
    public void FullHenWithoutTrapInRangeDoesNotSeekAndHungryHenEatsAnything()
    {
        var trough = new Trough(new Vec3d(2, 0, 0));
        // The only trap, at 60, is out of range, so a full hen doesn't set out at all.
        var (full, multiply) = Hen(3, trough, Trap(60));
        Assert.False(full.ShouldExecute());
        Assert.False(multiply.eatAnyway);

        var (hungry, _) = Hen(0, trough, Trap(10));
        Assert.True(hungry.ShouldExecute());
        // With nothing eaten the hen takes the nearest food of any kind, the trough at 2.
        Assert.Same(trough, hungry.targetPoi);
    }

    /// <summary>
    /// A product recipe cooks into a game item of its own code; each recipe has one slot taking 1
    /// to 4 of the named ingredient.
    /// </summary>
    private static CookingRecipe Recipe(string code, bool food, string ingredient) => new()
    {
        Code = code, IsFood = food, CooksInto = food ? null : new CookingRecipeStack { Code = new AssetLocation("game", code) },
        Ingredients = [new CookingRecipeIngredient { Code = "x", MinQuantity = 1, MaxQuantity = 4, ValidStacks = [new CookingRecipeStack { Code = new AssetLocation("game", ingredient) }] }],
    };

    [Theory]
    [InlineData("fat", "candle")]
    [InlineData("resin", "porridge")]
    public void ProductRecipeThatMatchesWinsOverFood(string productIngredient, string expected)
    {
        var world = G.ServerApi.World;
        var recipes = world.Api.GetCookingRecipes();
        CookingRecipe[] added = [Recipe("porridge", true, "fat"), Recipe("candle", false, productIngredient)];
        recipes.AddRange(added);
        try
        {
            var pot = new BlockCookingContainer();
            // Two fat match porridge in both cases; the candle matches too only when its
            // ingredient is fat, and then it wins.
            CookingRecipe recipe = pot.GetMatchingCookingRecipe(world, [new ItemStack(new Item { Code = new AssetLocation("game", "fat") }, 2)], out int servings);

            Assert.Equal(expected, recipe.Code);
            // Two fat give two servings.
            Assert.Equal(2, servings);
        }
        finally
        {
            // Removed again, since the cooking recipe list belongs to the shared game.
            foreach (var recipe in added) recipes.Remove(recipe);
        }
    }

    [Fact]
    public void MultiplyInfoWithoutTreeWarnsOnceAndWithTreeShows()
    {
        var lines = ((Logger)IxdeToModSystem.Api!.Logger).Lines;
        var text = new StringBuilder();
        var bare = new EntityBehaviorMultiply(new Entity { Code = new AssetLocation("game", "chicken-hen") });

        // Called twice on an entity with no multiply tree: nothing is written, and only one log
        // line warns.
        bare.GetInfoText(text);
        bare.GetInfoText(text);

        Assert.Equal("", text.ToString());
        Assert.Single(lines, line => line.Contains("нет дерева multiply"));

        var fed = new Entity();
        // With the tree present the portions eaten show on one line.
        fed.WatchedAttributes.GetOrAddTreeAttribute("multiply").SetFloat("portionsEaten", 2);
        new EntityBehaviorMultiply(fed).GetInfoText(text);
        Assert.Equal("Portions eaten: 2" + Environment.NewLine, text.ToString());
    }

    [Fact]
    public void CommerciallyRemovalCrashIsSwallowedOnClientOnlyAndWaypointTabDropped()
    {
        var lines = ((Logger)IxdeToModSystem.Api!.Logger).Lines;
        var owned = new BEBehaviorOwnableReferenced(new BlockEntity { Pos = new BlockPos(5, 6, 7) }) { Api = G.ClientApi };

        // Before Initialize on the client the exception is swallowed and logged only once over two
        // calls.
        owned.OnBlockRemoved();
        owned.OnBlockRemoved();
        Assert.Single(lines, line => line.Contains("Commercially: OnBlockRemoved до Initialize"));

        owned.Api = G.ServerApi;
        // On the server the same call still throws.
        Assert.Throws<NullReferenceException>(owned.OnBlockRemoved);

        var gui = new GUIModularBlockEntity();
        // The waypoint tab is dropped and the others keep their order.
        gui.LoadTabs(["Commercially.Shop", "Commercially.Waypoint", "Commercially.Owner"]);
        Assert.Equal(["Commercially.Shop", "Commercially.Owner"], gui.Tabs);
    }
}
