// Stand-in for the game's Vintagestory.API.Server types: the server API, its world and its events.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Server;

public interface ICoreServerAPI : ICoreAPI
{
    new IServerEventAPI Event { get; }
    new IServerWorldAccessor World { get; }
    new IServerNetworkAPI Network { get; }
}

public interface IServerWorldAccessor : IWorldAccessor { }

public delegate void PlayerDelegate(IServerPlayer byPlayer);

public interface IServerEventAPI : IEventAPI
{
    event PlayerDelegate PlayerJoin;
    event PlayerDelegate PlayerNowPlaying;
    event PlayerDelegate PlayerDisconnect;
    event Action<Entity> OnEntitySpawn;
    event Action<Entity> OnEntityLoaded;
    event Action<Entity, EntityDespawnData> OnEntityDespawn;
    event Action<Entity, DamageSource> OnEntityDeath;
    void ServerRunPhase(EnumServerRunPhase runPhase, Action handler);
}

public enum EnumServerRunPhase
{
    Start,
    ModsAndConfigReady,
    GameReady,
    RunGame,
    Shutdown
}
