// Stand-in for the game's Vintagestory.API.Common.Entities types: Entity, its behaviours, position, stats and despawn data.
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using System.Runtime.CompilerServices;

namespace Vintagestory.API.Common.Entities;

public class Entity
{
    public long EntityId;
    public AssetLocation Code;
    public EntityProperties Properties;
    public IWorldAccessor World;
    public ICoreAPI Api;
    public EnumEntityState State;
    public bool AllowOutsideLoadedRange;
    public EntityPos Pos = new EntityPos();
    public EntityPos ServerPos = new EntityPos();
    public SyncedTreeAttribute Attributes = new SyncedTreeAttribute();
    public SyncedTreeAttribute WatchedAttributes = new SyncedTreeAttribute();
    public EntityStats Stats = new EntityStats();
    public List<EntityBehavior> Behaviors = new List<EntityBehavior>();

    public virtual bool Alive { get; set; } = true;

    public T GetBehavior<T>() where T : EntityBehavior
    {
        foreach (var behavior in Behaviors)
        {
            if (behavior is T found) return found;
        }
        return null;
    }

    public EntityBehavior GetBehavior(string name)
    {
        foreach (var behavior in Behaviors)
        {
            if (behavior.PropertyName() == name) return behavior;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ReceiveDamage(DamageSource damageSource, float damage)
    {
        if (!Alive) return false;
        foreach (var behavior in Behaviors)
        {
            behavior.OnEntityReceiveDamage(damageSource, ref damage);
        }
        // This stub only passes the damage through the behaviours and returns true for any living
        // entity, whatever damage is left; the game's Entity also runs its own damage checks
        // before and after the behaviours.
        return true;
    }
}

public class EntityBehavior
{
    public Entity entity;

    public EntityBehavior(Entity entity)
    {
        this.entity = entity;
    }

    /// <summary>
    /// In the game's EntityBehavior this method is abstract; this stub gives an empty name instead,
    /// so GetBehavior("") matches the first behaviour that does not override it.
    /// </summary>
    public virtual string PropertyName() => "";

    public virtual void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
    {
    }
}

public class EntityProperties
{
    public string Class;
    public BlockDropItemStack[] Drops;
}

public enum EnumEntityState
{
    Active,
    Despawned,
    Inactive,
}

public class EntityPos
{
    public double X;
    public double Y;
    public double Z;
    public float Yaw;
    public float Pitch;

    public Vec3d XYZ => new Vec3d(X, Y, Z);

    public BlockPos AsBlockPos => new BlockPos((int)Math.Floor(X), (int)Math.Floor(Y), (int)Math.Floor(Z));

    public double SquareDistanceTo(double x, double y, double z)
    {
        double dx = X - x;
        double dy = Y - y;
        double dz = Z - z;
        return dx * dx + dy * dy + dz * dz;
    }

    public double DistanceTo(Vec3d pos) => Math.Sqrt(SquareDistanceTo(pos.X, pos.Y, pos.Z));
}

public class EntityStats
{
    public Dictionary<string, Dictionary<string, float>> Values = new Dictionary<string, Dictionary<string, float>>();
    public Dictionary<string, Dictionary<string, bool>> Persistent = new Dictionary<string, Dictionary<string, bool>>();

    public void Set(string category, string code, float value, bool persistent = false)
    {
        if (!Values.TryGetValue(category, out var codes)) Values[category] = codes = new Dictionary<string, float>();
        codes[code] = value;
        if (!Persistent.TryGetValue(category, out var flags)) Persistent[category] = flags = new Dictionary<string, bool>();
        flags[code] = persistent;
    }
}

public enum EnumDespawnReason
{
    OutOfRange = 2,
    Removed = 3,
}

public class EntityDespawnData
{
    public EnumDespawnReason Reason;
}
