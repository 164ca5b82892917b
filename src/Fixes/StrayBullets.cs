/*
 * Server-only cleanup for projectile entities from the configured domain and class. Entities are
 * collected when they spawn or load and dropped from the set when they despawn. Every 500 ms each
 * one is checked: bullets stuck in something stay, and those no longer Active or sitting in an
 * unloaded chunk are despawned, with a miss message to a player shooter at most once per second.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace IxdeTo.Fixes;

public class StrayBullets : ModSystem
{
    private const string Domain = "maltiezfirearms";
    private const string ProjectileClass = "CombatOverhaul:Projectile";
    private const int CheckIntervalMs = 500;
    private const long MessageCooldownMs = 1000;
    /// <summary>
    /// Holds entity references until despawn or the check removes them.
    /// </summary>
    private readonly HashSet<Entity> _bullets = new();
    private readonly Dictionary<long, long> _lastMessage = new();
    private ICoreServerAPI _sapi;

    public override bool ShouldLoad(EnumAppSide forSide)
    {
        return forSide == EnumAppSide.Server;
    }

    public override void StartServerSide(ICoreServerAPI api)
    {
        _sapi = api;
        api.Event.OnEntitySpawn += Track;
        api.Event.OnEntityLoaded += Track;
        api.Event.OnEntityDespawn += (entity, _) => _bullets.Remove(entity);
        api.Event.RegisterGameTickListener(_ => Check(), CheckIntervalMs);
    }

    private void Track(Entity entity)
    {
        if (entity.Code?.Domain == Domain && entity.Properties?.Class == ProjectileClass)
        {
            _bullets.Add(entity);
        }
    }

    private void Check()
    {
        // The loop works on a copy because it removes entries, and DespawnEntity raises
        // OnEntityDespawn, which also removes from the set.
        foreach (Entity bullet in _bullets.ToArray())
        {
            if (bullet.State == EnumEntityState.Despawned)
            {
                _bullets.Remove(bullet);
                continue;
            }

            if (bullet.WatchedAttributes.GetBool("stuck"))
            {
                continue;
            }

            // A null chunk at the bullet's block position means it has left the loaded area.
            bool inUnloadedChunk = _sapi.World.BlockAccessor.GetChunkAtBlockPos(bullet.ServerPos.AsBlockPos) == null;
            if (bullet.State != EnumEntityState.Active || inUnloadedChunk)
            {
                _bullets.Remove(bullet);
                Mod.Logger.Debug("Пуля {0} убрана в {1}: {2}",
                    bullet.EntityId, bullet.ServerPos.AsBlockPos,
                    inUnloadedChunk ? "незагруженный чанк" : "вне симуляции");
                NotifyShooter(bullet);
                _sapi.World.DespawnEntity(bullet, new EntityDespawnData { Reason = EnumDespawnReason.Removed });
            }
        }
    }

    private void NotifyShooter(Entity bullet)
    {
        // ShooterId is read by reflection. If the property is missing or its value is not a long,
        // no message is sent.
        if (AccessTools.Property(bullet.GetType(), "ShooterId")?.GetValue(bullet) is not long shooterId)
        {
            return;
        }

        if (_sapi.World.GetEntityById(shooterId) is not EntityPlayer { Player: IServerPlayer player })
        {
            return;
        }

        long now = _sapi.World.ElapsedMilliseconds;
        // Per shooter limit: a second miss within 1000 ms of the last message is not announced.
        if (_lastMessage.TryGetValue(shooterId, out long last) && now - last < MessageCooldownMs)
        {
            return;
        }
        _lastMessage[shooterId] = now;

        player.SendMessage(GlobalConstants.GeneralChatGroup, "Ты промахнулся.", EnumChatType.CommandError);
    }
}
