/*
 * On the server, applies each joining player's stored entitySize attribute to walk speed and
 * maximum health, and reapplies it whenever that attribute changes. Apply either writes a clamped
 * size back and returns, leaving the change listener to call it again, or sets both stat modifiers
 * under one stat code.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace IxdeTo.Balance;

// Scales each player's maximum health and walk speed by body size, clamped to MinSize/MaxSize.
public class BodySize : ModSystem
{
    public static Core.BodySizeConfig Config { private get; set; } = new();

    private const string SizeKey = "entitySize";
    private const string StatCode = "lhbalancesync:bodysize";

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

    public override void StartServerSide(ICoreServerAPI api)
    {
        api.Event.PlayerNowPlaying += (player) =>
        {
            if (!Config.Enabled) return;
            var entity = player.Entity;
            if (entity == null) return;
            entity.WatchedAttributes.RegisterModifiedListener(SizeKey, () => Apply(entity));
            Apply(entity);
        };
    }

    private static void Apply(EntityPlayer entity)
    {
        var size = entity.WatchedAttributes.GetFloat(SizeKey);
        if (size <= 0) size = 1f;
        // Math.Clamp throws if MinSize is greater than MaxSize. An out-of-range size is written
        // back clamped and Apply returns; the listener registered earlier then reruns Apply with
        // the stored value.
        var clamped = Math.Clamp(size, Config.MinSize, Config.MaxSize);
        if (clamped != size)
        {
            entity.WatchedAttributes.SetFloat(SizeKey, clamped);
            return;
        }
        // A size of 1.1 gives about 1 step, which means +0.06 walk speed and +2 health points. A
        // size of 0.9 gives about -1 step and the matching negative values.
        var steps = (size - 1f) / 0.1f;
        entity.Stats.Set("walkspeed", StatCode, steps * Config.SpeedPerTenth, false);
        entity.Stats.Set("maxhealthExtraPoints", StatCode, steps * Config.HealthPerTenth, false);
        var health = entity.GetBehavior<EntityBehaviorHealth>();
        if (health == null) return;
        health.MarkDirty();
        // Caps current health at MaxHealth, so a smaller body does not keep more health than its
        // maximum.
        if (health.Health > health.MaxHealth) health.Health = health.MaxHealth;
    }
}
