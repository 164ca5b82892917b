// Stand-in for the game's server API implementation: the server's core API, events, network channels and players.
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;
using Vintagestory.Common;

namespace Vintagestory.Server;

public class ServerCoreAPI : CoreAPIBase, ICoreServerAPI
{
    public readonly ServerMain Server;
    public readonly ServerEventAPI ServerEvent = new();
    public readonly ServerNetworkAPI ServerNetwork = new();

    public ServerCoreAPI(string dataBasePath, AssetManager assets) : base(EnumAppSide.Server, dataBasePath, assets)
    {
        Server = new ServerMain(this);
    }

    public override IWorldAccessor World => Server;
    public override IEventAPI Event => ServerEvent;
    public override INetworkAPI Network => ServerNetwork;
    IServerWorldAccessor ICoreServerAPI.World => Server;
    IServerEventAPI ICoreServerAPI.Event => ServerEvent;
    IServerNetworkAPI ICoreServerAPI.Network => ServerNetwork;
}

public class ServerEventAPI : EventAPI, IServerEventAPI
{
    public readonly Dictionary<EnumServerRunPhase, List<Action>> RunPhaseHandlers = new();

    public event PlayerDelegate PlayerJoin;
    public event PlayerDelegate PlayerNowPlaying;
    public event PlayerDelegate PlayerDisconnect;
    public event Action<Entity> OnEntitySpawn;
    public event Action<Entity> OnEntityLoaded;
    public event Action<Entity, EntityDespawnData> OnEntityDespawn;
    public event Action<Entity, DamageSource> OnEntityDeath;

    public void ServerRunPhase(EnumServerRunPhase runPhase, Action handler)
    {
        if (!RunPhaseHandlers.TryGetValue(runPhase, out var handlers)) RunPhaseHandlers[runPhase] = handlers = new();
        handlers.Add(handler);
    }

    public void TriggerRunPhase(EnumServerRunPhase runPhase)
    {
        foreach (Action handler in RunPhaseHandlers.GetValueOrDefault(runPhase) ?? new()) handler();
    }

    public void TriggerPlayerJoin(IServerPlayer player) => PlayerJoin?.Invoke(player);
    public void TriggerPlayerNowPlaying(IServerPlayer player) => PlayerNowPlaying?.Invoke(player);
    public void TriggerEntityDeath(Entity entity, DamageSource damageSource) => OnEntityDeath?.Invoke(entity, damageSource);
    public void TriggerEntitySpawn(Entity entity) => OnEntitySpawn?.Invoke(entity);
}

public class ServerNetworkAPI : IServerNetworkAPI
{
    public readonly Dictionary<string, ServerNetworkChannel> Channels = new();
    public ClientNetworkAPI Client;

    public INetworkChannel RegisterChannel(string channelName) => Channels[channelName] = new ServerNetworkChannel(this, channelName);
    public IServerNetworkChannel GetChannel(string channelName) => Channels.GetValueOrDefault(channelName);
    INetworkChannel INetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
}

// A packet goes through protobuf, as on the wire, to the client's channel of the same name.
public class ServerNetworkChannel(ServerNetworkAPI network, string name) : IServerNetworkChannel
{
    public readonly Dictionary<Type, Delegate> Handlers = new();

    public INetworkChannel RegisterMessageType<T>() => this;

    public IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> messageHandler)
    {
        Handlers[typeof(T)] = messageHandler;
        return this;
    }

    public void SendPacket<T>(T message, params IServerPlayer[] players)
    {
        // The players argument is ignored, so every send reaches the one linked client, where the
        // game sends only to the listed players.
        network.Client?.Channels.GetValueOrDefault(name)?.Receive(Serializer.DeepClone(message));
    }

    public void Receive<T>(IServerPlayer fromPlayer, T message)
    {
        (Handlers.GetValueOrDefault(typeof(T)) as NetworkClientMessageHandler<T>)?.Invoke(fromPlayer, message);
    }
}

public class ServerPlayer : PlayerBase, IServerPlayer
{
    public readonly List<(int GroupId, string Message, EnumChatType ChatType)> Messages = new();
    public readonly List<(string Code, string Message)> IngameErrors = new();
    public readonly HashSet<string> Privileges = new();

    public ServerPlayer(ServerMain server, string uid, string name, int clientId) : base(server, uid, name, clientId)
    {
        ClientId = clientId;
        server.Clients[clientId] = new ConnectedClient { Id = clientId, Entityplayer = Entity };
    }

    public int ClientId { get; }
    /// <summary>
    /// Fixed here, where the game gives the player's own language.
    /// </summary>
    public string LanguageCode => "en";
    public EnumClientState ConnectionState { get; set; } = EnumClientState.Playing;

    public void SendMessage(int groupId, string message, EnumChatType chatType, string data = null)
    {
        // Chat is only appended to Messages and data is dropped, where the game sends the message
        // to the player.
        Messages.Add((groupId, message, chatType));
    }

    public void SendIngameError(string code, string message = null, params object[] langparams)
    {
        // langparams are dropped and nothing reaches a client, unlike the game, which sends the
        // error to the player.
        IngameErrors.Add((code, message));
    }
}
