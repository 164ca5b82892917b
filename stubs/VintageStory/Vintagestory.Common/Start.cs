// Stand-in for the game's part of starting a mod: the shared API, world, player, mod loader, logger,
// assets and chat commands of the stand-in server and client, and the start routine (GameStarter)
// that loads the mods' ModSystems and runs them in the game's order, server and client in one process.
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;
using Vintagestory.Server;

namespace Vintagestory.Common;

/// <summary>
/// GameStarter shares one AssetManager between a ServerCoreAPI and a ClientCoreAPI whose networks
/// point at each other. It fills each API's ModLoader with that side's ModSystems, and LoadAssets
/// fills each WorldBase through TypeLoader before numbering the block and item ids. WorldBase holds
/// the blocks, items, loaded entities, players and a BlockAccessor. A PlayerBase adds itself and
/// its entity to the world when it is built. Log lines, sounds, tick listeners and callbacks are
/// only recorded in public collections.
/// </summary>
public class Logger(string side) : ILogger
{
    public readonly List<string> Lines = new();

    private void Log(string level, string format, object[] args)
    {
        // Lines are kept only in this list; nothing is written to a log file or the console, as
        // the game does.
        Lines.Add($"[{side} {level}] " + (args.Length == 0 ? format : string.Format(format, args)));
    }

    public void Notification(string format, params object[] args) => Log("Notification", format, args);
    public void Warning(string format, params object[] args) => Log("Warning", format, args);
    public void Error(string format, params object[] args) => Log("Error", format, args);
    public void Debug(string format, params object[] args) => Log("Debug", format, args);
    public void Audit(string format, params object[] args) => Log("Audit", format, args);
}

public class ModLoader : IModLoader
{
    public readonly List<ModSystem> Systems = new();

    public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem
    {
        return (T)Systems.FirstOrDefault(system => withInheritance ? system is T : system.GetType() == typeof(T));
    }

    public ModSystem GetModSystem(string fullName) => Systems.FirstOrDefault(system => system.GetType().FullName == fullName);

    public bool IsModEnabled(string modID) => Systems.Any(system => system.Mod.Info.ModID == modID);
}

// Assets are read from each mod's assets/<domain>/<path>, or from texts added under "domain:path".
public class AssetManager : IAssetManager
{
    public readonly List<string> Folders = new();
    public readonly Dictionary<string, string> Texts = new();

    public IAsset TryGet(AssetLocation location)
    {
        if (Texts.TryGetValue(location.ToString(), out string text)) return new Asset(text);
        foreach (string folder in Folders)
        {
            string file = Path.Combine(folder, location.Domain, location.Path);
            if (File.Exists(file)) return new Asset(File.ReadAllText(file));
        }
        return null;
    }

    // Every asset whose path starts with pathPrefix, as ("domain:path", text).
    public IEnumerable<(string Location, string Text)> All(string pathPrefix)
    {
        foreach (var (key, text) in Texts.Where(entry => new AssetLocation(entry.Key).Path.StartsWith(pathPrefix))) yield return (key, text);
        foreach (string domainFolder in Folders.Where(Directory.Exists).SelectMany(Directory.GetDirectories))
        {
            string folder = Path.Combine(domainFolder, pathPrefix);
            if (!Directory.Exists(folder)) continue;
            foreach (string file in Directory.GetFiles(folder, "*.json", SearchOption.AllDirectories).Order())
            {
                yield return (Path.GetFileName(domainFolder) + ":" + Path.GetRelativePath(domainFolder, file).Replace('\\', '/'), File.ReadAllText(file));
            }
        }
    }
}

public class Asset(string text) : IAsset
{
    public T ToObject<T>() => JsonConvert.DeserializeObject<T>(text);
}

public class ChatCommandApi : IChatCommandApi
{
    public readonly Dictionary<string, ChatCommand> Commands = new();

    public CommandArgumentParsers Parsers { get; } = new();

    public IChatCommand Create(string commandName) => Commands[commandName] = new ChatCommand(commandName, null);
}

public class ChatCommand(string name, ChatCommand parent) : IChatCommand
{
    public readonly string Name = name;
    public readonly Dictionary<string, ChatCommand> SubCommands = new();
    public string Description;
    public string Privilege;
    public bool PlayerRequired;
    public ICommandArgumentParser[] Args = [];
    public OnCommandDelegate Handler;

    public IChatCommand WithDescription(string description) { Description = description; return this; }
    public IChatCommand RequiresPrivilege(string privilege) { Privilege = privilege; return this; }
    public IChatCommand RequiresPlayer() { PlayerRequired = true; return this; }
    public IChatCommand WithArgs(params ICommandArgumentParser[] parsers) { Args = parsers; return this; }
    public IChatCommand HandleWith(OnCommandDelegate handler) { Handler = handler; return this; }
    public IChatCommand BeginSubCommand(string name) => SubCommands[name] = new ChatCommand(name, this);
    public IChatCommand EndSubCommand() => parent;

    // Runs the command for a caller as the game does: privilege and player checked, the first word picks
    // a subcommand, the other words fill the arguments (a missing one takes its default).
    public TextCommandResult Execute(Caller caller, params string[] words)
    {
        if (Privilege != null && (caller.Player as ServerPlayer)?.Privileges.Contains(Privilege) != true) return TextCommandResult.Error("No privilege");
        if (PlayerRequired && caller.Player == null) return TextCommandResult.Error("Requires a player");
        if (words.Length > 0 && SubCommands.TryGetValue(words[0], out ChatCommand sub)) return sub.Execute(caller, words[1..]);
        var args = new TextCommandCallingArgs { Caller = caller };
        for (int i = 0; i < Args.Length; i++)
        {
            Args[i].SetValue(i < words.Length ? words[i] : null);
            args.Parsers.Add(Args[i]);
        }
        return Handler(args);
    }
}

public class EventAPI : IEventAPI
{
    public readonly Dictionary<long, (Action<float> Handler, int Interval)> TickListeners = new();
    public readonly Dictionary<long, (Action<float> Handler, int Delay)> Callbacks = new();
    private long nextId;

    public long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0)
    {
        // The listener is only stored and never called, and initialDelayOffsetMs is ignored; the
        // game calls it at every interval.
        TickListeners[++nextId] = (onGameTick, millisecondInterval);
        return nextId;
    }

    public long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay)
    {
        // The callback is only stored and never run, unlike the game, which runs it once after the
        // delay.
        Callbacks[++nextId] = (onDelayedCallback, millisecondDelay);
        return nextId;
    }
}

public class WorldChunk : IWorldChunk
{
}

// Blocks by position (ids into the world's block list, air where none is set); a chunk counts as
// loaded once a block has been set in it.
public class BlockAccessor(WorldBase world) : IBlockAccessor
{
    public readonly Dictionary<BlockPos, int> BlockIds = new();
    public readonly Dictionary<BlockPos, BlockEntity> BlockEntities = new();
    public readonly Dictionary<(int, int, int), WorldChunk> LoadedChunks = new();

    public Block GetBlock(BlockPos pos) => world.Blocks[BlockIds.GetValueOrDefault(pos)];

    public BlockEntity GetBlockEntity(BlockPos position) => BlockEntities.GetValueOrDefault(position);

    // A block with an entity class gets its block entity, with the block's entity behaviours.
    public void SetBlock(int blockId, BlockPos pos)
    {
        BlockEntities.Remove(pos);
        ExchangeBlock(blockId, pos);
        Block block = world.Blocks[blockId];
        if (block.EntityClass == null) return;
        var api = (CoreAPIBase)world.Api;
        var entity = (BlockEntity)Activator.CreateInstance(TypeLoader.ClassType(api.BlockEntityClasses, block.EntityClass));
        (entity.Pos, entity.Block) = (pos.Copy(), block);
        foreach (BlockEntityBehaviorType type in block.BlockEntityBehaviors)
        {
            var behavior = (BlockEntityBehavior)Activator.CreateInstance(TypeLoader.ClassType(api.BlockEntityBehaviorClasses, type.Name), entity);
            behavior.properties = type.properties;
            entity.Behaviors.Add(behavior);
        }
        BlockEntities[entity.Pos] = entity;
        entity.Initialize(world.Api);
    }

    // The block entity stays and gets the new block.
    public void ExchangeBlock(int blockId, BlockPos pos)
    {
        BlockIds[pos.Copy()] = blockId;
        if (BlockEntities.TryGetValue(pos, out BlockEntity entity)) entity.Block = world.Blocks[blockId];
        var key = (pos.X / 32, pos.Y / 32, pos.Z / 32);
        if (!LoadedChunks.ContainsKey(key)) LoadedChunks[key] = new WorldChunk();
    }

    public void BreakBlock(BlockPos pos, IPlayer byPlayer, float dropQuantityMultiplier = 1)
    {
        GetBlock(pos).OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    public IWorldChunk GetChunkAtBlockPos(BlockPos pos) => LoadedChunks.GetValueOrDefault((pos.X / 32, pos.Y / 32, pos.Z / 32));
}

public class GameCalendar : IGameCalendar
{
    /// <summary>
    /// TotalHours changes only when it is set; the game's calendar advances with game time.
    /// </summary>
    public double TotalHours { get; set; }
    public float HoursPerDay { get; set; } = 24;
}

// What the server's and the client's world share. Block id 0 is air.
public abstract class WorldBase : IWorldAccessor
{
    public readonly List<IPlayer> Players = new();
    public readonly List<AssetLocation> PlayedSounds = new();
    private long nextEntityId = 1000;

    protected WorldBase(ICoreAPI api)
    {
        Api = api;
        BlockAccessor = new BlockAccessor(this);
        Blocks.Add(new Block { Id = 0, Code = new AssetLocation("game", "air"), SelectionBoxes = null });
    }

    public abstract EnumAppSide Side { get; }
    public ICoreAPI Api { get; }
    public ILogger Logger => Api.Logger;
    public IBlockAccessor BlockAccessor { get; }
    public Random Rand { get; set; } = new Random();
    public long ElapsedMilliseconds { get; set; }
    public IGameCalendar Calendar { get; } = new GameCalendar();
    public IList<Block> Blocks { get; } = new List<Block>();
    public IList<Item> Items { get; } = new List<Item>();
    public IList<CollectibleObject> Collectibles => Blocks.Cast<CollectibleObject>().Concat(Items).ToList();
    public IList<EntityProperties> EntityTypes { get; } = new List<EntityProperties>();
    public List<GridRecipe> GridRecipes { get; } = new();
    public Dictionary<long, Entity> LoadedEntities { get; } = new();
    public IPlayer[] AllOnlinePlayers => Players.ToArray();

    public IPlayer PlayerByUid(string playerUid) => Players.FirstOrDefault(player => player.PlayerUID == playerUid);
    public Entity GetEntityById(long entityId) => LoadedEntities.GetValueOrDefault(entityId);
    public Block GetBlock(AssetLocation blockCode) => Blocks.FirstOrDefault(block => block.Code == blockCode);
    public Item GetItem(AssetLocation itemCode) => Items.FirstOrDefault(item => item.Code == itemCode);

    public Entity SpawnItemEntity(ItemStack itemstack, Vec3d position, Vec3d velocity = null)
    {
        // The velocity argument is ignored; the game gives it to the spawned entity.
        var entity = new EntityItem { Itemstack = itemstack, EntityId = ++nextEntityId, World = this, Api = Api };
        entity.Code = new AssetLocation("game", "item");
        foreach (EntityPos pos in new[] { entity.Pos, entity.ServerPos })
        {
            (pos.X, pos.Y, pos.Z) = (position.X, position.Y, position.Z);
        }
        LoadedEntities[entity.EntityId] = entity;
        return entity;
    }

    public void DespawnEntity(Entity entity, EntityDespawnData despawnData)
    {
        // despawnData is ignored, and neither the entity's OnEntityDespawn nor a despawn event is
        // called, as the game does.
        LoadedEntities.Remove(entity.EntityId);
        entity.State = EnumEntityState.Despawned;
    }

    /// <summary>
    /// Both overloads only record the sound's location; no sound is played or sent.
    /// </summary>
    public void PlaySoundAt(AssetLocation location, double posx, double posy, double posz, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) => PlayedSounds.Add(location);
    public void PlaySoundAt(AssetLocation location, BlockPos pos, double yOffsetFromCenter, IPlayer dualCallByPlayer = null, bool randomizePitch = true, float range = 32, float volume = 1) => PlayedSounds.Add(location);
    /// <summary>
    /// An empty body: no particles are spawned, unlike the game.
    /// </summary>
    public void SpawnCubeParticles(BlockPos blockPos, Vec3d pos, float radius, int quantity, float scale = 1, IPlayer dualCallByPlayer = null, Vec3f velocity = null) { }
}

public class EntityItem : Entity
{
    public ItemStack Itemstack;
}

public class PlayerInventoryManager : IPlayerInventoryManager
{
    public readonly Dictionary<string, IInventory> Inventories = new();

    public PlayerInventoryManager(string playerUid, ICoreAPI api)
    {
        var hotbar = new InventoryGeneric(10, "hotbar", playerUid, api);
        Inventories["hotbar"] = hotbar;
        ActiveHotbarSlot = hotbar[0];
    }

    public ItemSlot ActiveHotbarSlot { get; set; }

    public IInventory GetOwnInventory(string className) => Inventories.GetValueOrDefault(className);

    public bool TryGiveItemstack(ItemStack itemstack)
    {
        // The whole stack goes into the first empty slot; unlike the game, it is not first merged
        // into slots that hold the same item.
        ItemSlot slot = Inventories.Values.SelectMany(inventory => inventory).FirstOrDefault(slot => slot.Empty);
        if (slot == null) return false;
        slot.Itemstack = itemstack;
        return true;
    }
}

public class WorldPlayerData : IWorldPlayerData
{
    public EnumGameMode CurrentGameMode { get; set; }
}

public abstract class PlayerBase : IPlayer
{
    protected PlayerBase(WorldBase world, string uid, string name, long entityId)
    {
        PlayerUID = uid;
        PlayerName = name;
        InventoryManager = new PlayerInventoryManager(uid, world.Api);
        Entity = new EntityPlayer { EntityId = entityId, World = world, Api = world.Api, Player = this };
        world.Players.Add(this);
        world.LoadedEntities[entityId] = Entity;
    }

    public string PlayerUID { get; }
    public string PlayerName { get; }
    public EntityPlayer Entity { get; }
    public IPlayerInventoryManager InventoryManager { get; }
    public IWorldPlayerData WorldData { get; } = new WorldPlayerData();
    public BlockSelection CurrentBlockSelection { get; set; }
}

// What the server's and the client's API share: classes, config files, commands, assets.
public abstract class CoreAPIBase(EnumAppSide side, string dataBasePath, AssetManager assets) : ICoreAPI
{
    public readonly Dictionary<string, Type> BlockClasses = new();
    public readonly Dictionary<string, Type> BlockEntityClasses = new();
    public readonly Dictionary<string, Type> BlockBehaviorClasses = new();
    public readonly Dictionary<string, Type> BlockEntityBehaviorClasses = new();
    public readonly Dictionary<string, Type> ItemClasses = new();
    public readonly Dictionary<string, Type> CollectibleBehaviorClasses = new();

    public EnumAppSide Side { get; } = side;
    public abstract IWorldAccessor World { get; }
    public abstract IEventAPI Event { get; }
    public abstract INetworkAPI Network { get; }
    public ILogger Logger { get; } = new Logger(side.ToString());
    public string DataBasePath { get; } = dataBasePath;
    public ModLoader ModLoader { get; } = new();
    IModLoader ICoreAPI.ModLoader => ModLoader;
    public ChatCommandApi ChatCommands { get; } = new();
    IChatCommandApi ICoreAPI.ChatCommands => ChatCommands;
    public IAssetManager Assets { get; } = assets;
    public Dictionary<string, object> ObjectCache { get; } = new();

    private string ConfigPath(string filename) => Path.Combine(DataBasePath, "ModConfig", filename);

    public T LoadModConfig<T>(string filename)
    {
        string path = ConfigPath(filename);
        return File.Exists(path) ? JsonConvert.DeserializeObject<T>(File.ReadAllText(path)) : default;
    }

    public void StoreModConfig<T>(T jsonSerializeableData, string filename)
    {
        Directory.CreateDirectory(Path.Combine(DataBasePath, "ModConfig"));
        File.WriteAllText(ConfigPath(filename), JsonConvert.SerializeObject(jsonSerializeableData, Formatting.Indented));
    }

    public void RegisterBlockClass(string blockClassName, Type blockType) => BlockClasses[blockClassName] = blockType;
    public void RegisterBlockEntityClass(string className, Type blockentityType) => BlockEntityClasses[className] = blockentityType;
    public void RegisterBlockBehaviorClass(string className, Type blockBehaviorType) => BlockBehaviorClasses[className] = blockBehaviorType;
    public void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType) => BlockEntityBehaviorClasses[className] = blockEntityBehaviorType;
    public void RegisterItemClass(string itemClassName, Type itemType) => ItemClasses[itemClassName] = itemType;
    public void RegisterCollectibleBehaviorClass(string className, Type collectibleBehaviorType) => CollectibleBehaviorClasses[className] = collectibleBehaviorType;
}

// The start routine. Every public ModSystem of the game's own assembly and of each mod assembly is
// loaded (ShouldLoad, ordered by ExecuteOrder); the server runs Start, AssetsLoaded, every
// OnLoaded, AssetsFinalize, StartServerSide and its run phases; then the client runs Start,
// StartClientSide, AssetsLoaded, OnLoaded, AssetsFinalize and BlockTexturesLoaded; then one player
// joins. loadAssets fills each world with blocks, items and recipes, as the game's asset loading
// does; block and item types also come from the JSON assets (TypeLoader), and grid recipes not yet
// resolved are resolved then. A mod's folder (beside its assembly) holds modinfo.json and assets/;
// its lang files feed Lang. An assembly marked ModsByNamespace (the other mods' replacements) holds
// one mod per top namespace, whose mod id is that namespace in lower case.
public class GameStarter : IDisposable
{
    public readonly ServerCoreAPI ServerApi;
    public readonly ClientCoreAPI ClientApi;
    public ServerPlayer ServerPlayer;
    public ClientPlayer ClientPlayer;

    public GameStarter(string dataPath, params Assembly[] mods)
    {
        var assets = new AssetManager();
        foreach (string assetFolder in mods.Select(mod => Path.Combine(Path.GetDirectoryName(mod.Location), "assets")).Distinct())
        {
            assets.Folders.Add(assetFolder);
            LoadLang(assetFolder);
        }
        ServerApi = new ServerCoreAPI(dataPath, assets);
        ClientApi = new ClientCoreAPI(dataPath, assets);
        ClientApi.ClientNetwork.Server = ServerApi.ServerNetwork;
        ServerApi.ServerNetwork.Client = ClientApi.ClientNetwork;
        Mods = mods;
        TypeLoader.Assemblies.AddRange(mods);
    }

    public readonly Assembly[] Mods;

    public GameStarter Start(Action<IWorldAccessor> loadAssets = null)
    {
        var server = Load(ServerApi);
        server.ForEach(system => system.Start(ServerApi));
        LoadAssets(ServerApi, server, loadAssets);
        server.ForEach(system => system.StartServerSide(ServerApi));
        ServerApi.ServerEvent.TriggerRunPhase(EnumServerRunPhase.ModsAndConfigReady);
        ServerApi.ServerEvent.TriggerRunPhase(EnumServerRunPhase.GameReady);
        ServerApi.ServerEvent.TriggerRunPhase(EnumServerRunPhase.RunGame);

        var client = Load(ClientApi);
        client.ForEach(system => system.Start(ClientApi));
        client.ForEach(system => system.StartClientSide(ClientApi));
        LoadAssets(ClientApi, client, loadAssets, ServerApi.World);
        ClientApi.ClientEvent.TriggerBlockTexturesLoaded();

        ServerPlayer = new ServerPlayer(ServerApi.Server, "player-1", "Player", 1);
        ClientPlayer = new ClientPlayer(ClientApi.Client, "player-1", "Player", 1);
        ClientApi.ClientNetwork.Player = ServerPlayer;
        ServerApi.ServerEvent.TriggerPlayerJoin(ServerPlayer);
        ServerApi.ServerEvent.TriggerPlayerNowPlaying(ServerPlayer);
        ClientApi.ClientEvent.TriggerPlayerEntitySpawn(ClientPlayer);
        return this;
    }

    public void Dispose()
    {
        foreach (ModSystem system in ServerApi.ModLoader.Systems.Concat(ClientApi.ModLoader.Systems)) system.Dispose();
    }

    // The client's types take the durability of the server's final types (server), as the game sends them.
    private static void LoadAssets(ICoreAPI api, List<ModSystem> systems, Action<IWorldAccessor> loadAssets, IWorldAccessor server = null)
    {
        loadAssets?.Invoke(api.World);
        TypeLoader.Load((CoreAPIBase)api, (AssetManager)api.Assets);
        if (server != null)
        {
            foreach (Block block in api.World.Blocks) block.Durability = server.GetBlock(block.Code)?.Durability ?? block.Durability;
            foreach (Item item in api.World.Items) item.Durability = server.GetItem(item.Code)?.Durability ?? item.Durability;
        }
        for (int i = 0; i < api.World.Blocks.Count; i++) api.World.Blocks[i].Id = i;
        for (int i = 0; i < api.World.Items.Count; i++) api.World.Items[i].Id = i + 1;
        foreach (GridRecipe recipe in api.World.GridRecipes.Where(recipe => recipe.ResolvedIngredients == null)) recipe.ResolveIngredients(api.World);
        systems.ForEach(system => system.AssetsLoaded(api));
        foreach (CollectibleObject collectible in api.World.Collectibles) collectible.OnLoaded(api);
        systems.ForEach(system => system.AssetsFinalize(api));
    }

    private List<ModSystem> Load(CoreAPIBase api)
    {
        foreach (Assembly assembly in Mods.Prepend(typeof(GameStarter).Assembly).Distinct())
        {
            ModInfo info = ReadInfo(assembly);
            var mods = new Dictionary<string, Mod>();
            foreach (Type type in assembly.GetExportedTypes())
            {
                if (type.IsAbstract || !type.IsSubclassOf(typeof(ModSystem)) || type.GetConstructor(Type.EmptyTypes) == null) continue;
                var system = (ModSystem)Activator.CreateInstance(type);
                string modId = info?.ModID ?? type.Namespace.Split('.')[0].ToLowerInvariant();
                system.Mod = mods.TryGetValue(modId, out Mod mod) ? mod : mods[modId] = new Mod { Info = info ?? new ModInfo { ModID = modId }, Logger = api.Logger };
                if (system.ShouldLoad(api.Side)) api.ModLoader.Systems.Add(system);
            }
        }
        return api.ModLoader.Systems.OrderBy(system => system.ExecuteOrder()).ToList();
    }

    private static ModInfo ReadInfo(Assembly assembly)
    {
        if (assembly == typeof(GameStarter).Assembly) return new ModInfo { ModID = "game" };
        if (assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Any(meta => meta.Key == "ModsByNamespace")) return null;
        string file = Path.Combine(Path.GetDirectoryName(assembly.Location), "modinfo.json");
        return File.Exists(file) ? new ModInfo { ModID = (string)JObject.Parse(File.ReadAllText(file))["modid"] } : null;
    }

    // Keys of a domain's lang file are stored as "domain:key"; keys that name a domain keep it.
    private static void LoadLang(string assetFolder)
    {
        if (!Directory.Exists(assetFolder)) return;
        foreach (string domainFolder in Directory.GetDirectories(assetFolder))
        {
            string file = Path.Combine(domainFolder, "lang", "en.json");
            if (!File.Exists(file)) continue;
            string domain = Path.GetFileName(domainFolder);
            foreach (var (key, text) in JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(file)))
            {
                Lang.Entries[key.Contains(':') ? key : domain + ":" + key] = text;
            }
        }
    }
}
