/*
 * A prefix on ConnectedClient.RemoveChunkSent that, before the client loses a chunk, despawns that
 * chunk's entities for the client. Each entity still tracked for this client is dropped from
 * TrackedEntities, unless it is the client's own player or is allowed outside loaded range. All of
 * them go out in one despawn packet with reason OutOfRange. TrackedEntities.Remove returns true
 * only for entities that were tracked, so an entity is never despawned twice.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.Server;

namespace IxdeTo.Fixes;

[HarmonyPatch(typeof(ConnectedClient), nameof(ConnectedClient.RemoveChunkSent))]
public static class ChunkUnloadDespawn
{
    /// <summary>
    /// One shared instance is reused for every despawn entry, so it must not be changed.
    /// </summary>
    private static readonly EntityDespawnData OutOfRange = new() { Reason = EnumDespawnReason.OutOfRange };
    internal static ServerMain Server;

    [HarmonyPrefix]
    public static void SendDespawns(ConnectedClient __instance, long index3d)
    {
        ServerChunk chunk = Server?.WorldMap.GetServerChunk(index3d);
        if (chunk?.Entities == null)
        {
            return;
        }

        // The list is created only when the first entity qualifies, so chunks with nothing to
        // despawn send no packet.
        List<EntityDespawn> despawns = null;
        for (int i = 0; i < chunk.EntitiesCount; i++)
        {
            Entity entity = chunk.Entities[i];
            if (entity != null
                && !entity.AllowOutsideLoadedRange
                && entity != __instance.Entityplayer
                && __instance.TrackedEntities.Remove(entity.EntityId))
            {
                (despawns ??= new()).Add(new EntityDespawn
                {
                    ForClientId = __instance.Id,
                    EntityId = entity.EntityId,
                    DespawnData = OutOfRange
                });
            }
        }

        if (despawns != null)
        {
            Server.SendPacket(__instance.Id, ServerPackets.GetEntityDespawnPacket(despawns));
        }
    }
}
