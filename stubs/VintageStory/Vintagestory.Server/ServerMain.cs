// Stand-in for the game's Vintagestory.Server types: the server, its connected clients and its world map with chunks.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.Common;

namespace Vintagestory.Server;

public class ServerMain(ICoreAPI api) : WorldBase(api), IServerWorldAccessor
{
    public override EnumAppSide Side => EnumAppSide.Server;

    public ConcurrentDictionary<int, ConnectedClient> Clients = new();
    public ServerWorldMap WorldMap = new();
    public List<(int ClientId, Packet_Server Packet)> SentPackets = new();

    /// <summary>
    /// Only records the client id and packet in SentPackets, where the game's server sends the
    /// packet over the network to that client.
    /// </summary>
    public void SendPacket(int clientId, Packet_Server packet)
    {
        SentPackets.Add((clientId, packet));
    }
}

public class ConnectedClient
{
    public int Id;
    public EntityPlayer Entityplayer;
    public HashSet<long> TrackedEntities = new();
    public HashSet<long> ChunksSent = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RemoveChunkSent(long index3d)
    {
        ChunksSent.Remove(index3d);
    }
}

public class ServerWorldMap
{
    public ConcurrentDictionary<long, ServerChunk> Chunks = new();

    public ServerChunk GetServerChunk(long index3d)
    {
        return Chunks.TryGetValue(index3d, out ServerChunk chunk) ? chunk : null;
    }
}

public class ServerChunk
{
    public Entity[] Entities;
    public int EntitiesCount;
}
