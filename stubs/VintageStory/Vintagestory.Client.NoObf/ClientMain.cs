// Stand-in for the game's client internals: the client world (ClientMain) with its packet handlers, and the statbar HUD.
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.Common;

namespace Vintagestory.Client.NoObf;

public delegate void ServerPacketHandler<T>(T packet);

public class ClientMain(ICoreAPI api) : WorldBase(api), IClientWorldAccessor
{
    public override EnumAppSide Side => EnumAppSide.Client;
    public IClientPlayer Player => (IClientPlayer)Players.FirstOrDefault();

    // The climate and season colour maps by code, loaded with the block textures.
    public Dictionary<string, ColorMap> ColorMaps = new();

    // Handlers of server packets, indexed by packet id.
    public ServerPacketHandler<Packet_Server>[] PacketHandlers = new ServerPacketHandler<Packet_Server>[256];

    // Packet 36: despawns the listed entities that are loaded on this client.
    public void HandleEntityDespawn(Packet_Server packet)
    {
        long[] ids = packet.EntityDespawn?.EntityId ?? [];
        for (int i = 0; i < ids.Length; i++)
        {
            if (LoadedEntities.TryGetValue(ids[i], out var entity))
            {
                DespawnEntity(entity, new EntityDespawnData { Reason = (EnumDespawnReason)packet.EntityDespawn.DespawnReason[i] });
            }
        }
    }
}

public class HudStatbar : HudElement
{
    public HudStatbar() { }

    public HudStatbar(ICoreClientAPI capi) : base(capi) { }
}
