/*
 * Clears "phantom" entities on the client and gets missing ones sent again. The client sends the
 * ids of all entities it has loaded, except its own player, either through the .resync command or
 * from a timer every 60 s. On the server, those ids are compared with the client connection's
 * TrackedEntities. Ids the client has but the server is not tracking come back as Remove and are
 * despawned locally. Entries the server tracks but the client lacks, or on a manual resync every
 * tracked entry, are dropped from TrackedEntities so they can be sent again. StartServerSide also
 * hands the ServerMain to ChunkUnloadDespawn.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.Client.NoObf;
using Vintagestory.Server;

namespace IxdeTo.Fixes;

public class PhantomResyncSystem : ModSystem
{
    private const string ChannelName = "lhbalancesync-resync";
    private const double CooldownSeconds = 30;
    /// <summary>
    /// The random first delay, up to one interval, spreads automatic checks from different clients
    /// apart.
    /// </summary>
    private const int AutoIntervalMs = 60_000;
    private const double AutoMinGapSeconds = 20;
    /// <summary>
    /// Last request time in seconds per PlayerUID. Manual and automatic requests keep separate
    /// maps, so each has its own limit, and both entries are removed on disconnect.
    /// </summary>
    private readonly Dictionary<string, double> _lastManual = new();
    private readonly Dictionary<string, double> _lastAuto = new();
    private ICoreClientAPI _capi;
    private ICoreServerAPI _sapi;

    public override void Start(ICoreAPI api)
    {
        api.Network.RegisterChannel(ChannelName)
            .RegisterMessageType<ResyncRequest>()
            .RegisterMessageType<ResyncResponse>();
    }

    public override void StartClientSide(ICoreClientAPI api)
    {
        _capi = api;
        api.Network.GetChannel(ChannelName).SetMessageHandler<ResyncResponse>(OnResponse);

        api.ChatCommands.Create("resync")
            .WithDescription("Убрать «фантомов» и заново получить с сервера всё, что рядом")
            .HandleWith(_ =>
            {
                SendRequest(false);
                return TextCommandResult.Success("Синхронизация с сервером...");
            });

        api.Event.RegisterGameTickListener(_ => SendRequest(true), AutoIntervalMs,
            Random.Shared.Next(AutoIntervalMs));
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        _sapi = api;
        // ChunkUnloadDespawn does nothing until this static is set, because its prefix exits when
        // Server is null.
        ChunkUnloadDespawn.Server = (ServerMain)api.World;
        IServerNetworkChannel channel = api.Network.GetChannel(ChannelName);
        channel.SetMessageHandler<ResyncRequest>(OnRequest);
        api.Event.PlayerDisconnect += player =>
        {
            _lastManual.Remove(player.PlayerUID);
            _lastAuto.Remove(player.PlayerUID);
        };
    }

    private void SendRequest(bool auto)
    {
        long? own = _capi.World.Player?.Entity?.EntityId;
        if (own == null)
        {
            return;
        }

        long[] ids = _capi.World.LoadedEntities.Keys.Where(id => id != own.Value).ToArray();
        _capi.Network.GetChannel(ChannelName).SendPacket(new ResyncRequest { EntityIds = ids, Auto = auto });
    }

    /// <summary>
    /// A positive CooldownLeft means the request was rejected. The value is rounded up for display,
    /// so 12.3 s left shows as 13.
    /// </summary>
    private void OnResponse(ResyncResponse msg)
    {
        if (msg.CooldownLeft > 0)
        {
            _capi.ShowChatMessage($"Синхронизацию можно повторить через {Math.Ceiling(msg.CooldownLeft)} с.");
            return;
        }

        // Only ids that are still loaded are despawned, since some may have gone between the
        // request and the reply.
        long[] remove = msg.Remove.Where(_capi.World.LoadedEntities.ContainsKey).ToArray();
        if (remove.Length > 0)
        {
            DespawnLocally(remove);
        }

        if (!msg.Auto)
        {
            _capi.ShowChatMessage($"Синхронизация: убрано фантомов — {remove.Length}, заново получено — {msg.Resent}.");
        }
    }

    /// <summary>
    /// Builds a despawn packet and passes it straight to the client's own packet handler, as if the
    /// server had sent it, so the normal client despawn path removes the entities.
    /// </summary>
    private void DespawnLocally(long[] ids)
    {
        Packet_EntityDespawn packet = new();
        packet.SetEntityId(ids);
        packet.SetDespawnReason(Enumerable.Repeat((int)EnumDespawnReason.OutOfRange, ids.Length).ToArray());
        packet.SetDeathDamageSource(new int[ids.Length]);
        ((ClientMain)_capi.World).PacketHandlers[36]
            (new Packet_Server { Id = 36, EntityDespawn = packet });
    }

    private void OnRequest(IServerPlayer player, ResyncRequest msg)
    {
        IServerNetworkChannel ch = _sapi.Network.GetChannel(ChannelName);
        double now = _sapi.World.ElapsedMilliseconds / 1000.0;
        Dictionary<string, double> last = msg.Auto ? _lastAuto : _lastManual;
        if (last.TryGetValue(player.PlayerUID, out double at))
        {
            if (now - at < (msg.Auto ? AutoMinGapSeconds : CooldownSeconds))
            {
                if (!msg.Auto)
                {
                    ch.SendPacket(new ResyncResponse { CooldownLeft = CooldownSeconds - (now - at) }, player);
                }
                return;
            }
        }
        // The time is stored before the player and client checks below, so a request that stops
        // there still counts toward the limit.
        last[player.PlayerUID] = now;

        if (player.Entity == null ||
            !((ServerMain)_sapi.World).Clients.TryGetValue(player.ClientId, out ConnectedClient client))
        {
            return;
        }

        long own = player.Entity.EntityId;
        HashSet<long> tracked = client.TrackedEntities;
        // Ids the client reports but the server does not track for it. These are the phantoms sent
        // back as Remove.
        long[] phantoms = msg.EntityIds.Where(id => id != own && !tracked.Contains(id)).ToArray();
        HashSet<long> clientIds = msg.EntityIds.ToHashSet();
        // Entities the server believes this client has but that are missing from the client's
        // list.
        long[] missing = tracked.Where(id => id != own && !clientIds.Contains(id)).ToArray();
        int resent;
        if (msg.Auto)
        {
            foreach (long id in missing)
            {
                // Dropping an entry from TrackedEntities lets the server treat the entity as
                // unsent, so only the missing ones are resent.
                tracked.Remove(id);
            }
            resent = missing.Length;
        }
        else
        {
            resent = tracked.Count(id => id != own);
            // A manual resync forgets every tracked entity except the player's own, so everything
            // nearby is sent again.
            tracked.RemoveWhere(id => id != own);
        }

        if (phantoms.Length > 0 || missing.Length > 0)
        {
            _sapi.Logger.Audit("[IxdeTo] {0}: {1} — убрано фантомов {2}, дослано {3}",
                player.PlayerName, msg.Auto ? "сверка" : ".resync", phantoms.Length, resent);
        }

        ch.SendPacket(new ResyncResponse { Remove = phantoms, Resent = resent, Auto = msg.Auto }, player);
    }

    /// <summary>
    /// Protobuf field numbers identify the fields on the wire, so client and server must use the
    /// same numbers.
    /// </summary>
    [ProtoContract]
    public class ResyncRequest
    {
        [ProtoMember(1)]
        public long[] EntityIds = Array.Empty<long>();

        [ProtoMember(3)]
        public bool Auto;
    }

    [ProtoContract]
    public class ResyncResponse
    {
        [ProtoMember(1)]
        public long[] Remove = Array.Empty<long>();

        [ProtoMember(2)]
        public int Resent;

        [ProtoMember(3)]
        public double CooldownLeft;

        [ProtoMember(4)]
        public bool Auto;
    }
}
