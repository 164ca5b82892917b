// Stand-in for the game's Vintagestory.Server types: despawn entries and the server's packet builders.
using Vintagestory.API.Common.Entities;

namespace Vintagestory.Server;

public class EntityDespawn
{
    public int ForClientId;
    public long EntityId;
    public EntityDespawnData DespawnData;
}

public static class ServerPackets
{
    public static Packet_Server GetEntityDespawnPacket(List<EntityDespawn> despawns)
    {
        Packet_EntityDespawn packet = new();
        packet.SetEntityId(despawns.Select(d => d.EntityId).ToArray());
        packet.SetDespawnReason(despawns.Select(d => (int)(d.DespawnData?.Reason ?? 0)).ToArray());
        // Death damage sources are all sent as 0, unlike the game, which fills them from each
        // entry's despawn data.
        packet.SetDeathDamageSource(new int[despawns.Count]);
        return new Packet_Server { Id = 36, EntityDespawn = packet };
    }
}
