// Stand-in for the game's Vintagestory.GameContent types: entity behaviours (health, multiply, gait, seats), boats, AI tasks, points of interest and animal traps.
using System.Runtime.CompilerServices;
using System.Text;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;

namespace Vintagestory.GameContent;

public class EntityBehaviorHealth : EntityBehavior
{
    public EntityBehaviorHealth(Entity entity) : base(entity)
    {
    }

    public float Health { get; set; } = 15f;
    public float BaseMaxHealth { get; set; } = 15f;

    // The base maximum plus the entity's "maxhealthExtraPoints" stats.
    public float MaxHealth => BaseMaxHealth + (entity.Stats.Values.GetValueOrDefault("maxhealthExtraPoints")?.Values.Sum() ?? 0f);

    public bool Dirty;

    public override string PropertyName() => "health";

    public void MarkDirty()
    {
        Dirty = true;
    }

    // Heal damage raises health up to the maximum; other damage lowers it.
    public override void OnEntityReceiveDamage(DamageSource damageSource, ref float damage)
    {
        if (damageSource?.Type == EnumDamageType.Heal)
        {
            Health = Math.Min(MaxHealth, Health + damage);
        }
        else
        {
            Health = Math.Max(0f, Health - damage);
        }
    }
}

public class EntityBehaviorMultiplyBase : EntityBehavior
{
    public EntityBehaviorMultiplyBase(Entity entity) : base(entity)
    {
    }

    public bool eatAnyway;

    public float PortionsEaten;
    public float PortionsEatenForMultiply = 3f;

    // Wants food until it has eaten enough to multiply, or whenever it is told to eat anyway.
    public virtual bool ShouldEat => eatAnyway || PortionsEaten < PortionsEatenForMultiply;
}

public class EntityBehaviorMultiply : EntityBehaviorMultiplyBase
{
    public EntityBehaviorMultiply(Entity entity) : base(entity)
    {
    }

    public override string PropertyName() => "multiply";

    // Reads the entity's "multiply" tree (and fails like the game when the tree is missing).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetInfoText(StringBuilder infotext)
    {
        ITreeAttribute tree = entity.WatchedAttributes.GetTreeAttribute("multiply");
        infotext.AppendLine(Lang.Get("Portions eaten: {0}", tree.GetFloat("portionsEaten")));
    }
}

public class EntityBehaviorGait : EntityBehavior
{
    public EntityBehaviorGait(Entity entity) : base(entity)
    {
    }

    public double MoveSpeedModifier = 1.0;

    public override string PropertyName() => "gait";

    // Moves the entity along its yaw by the speed modifier per second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move(float dt)
    {
        entity.Pos.X += Math.Sin(entity.Pos.Yaw) * MoveSpeedModifier * dt;
        entity.Pos.Z += Math.Cos(entity.Pos.Yaw) * MoveSpeedModifier * dt;
    }
}

public class SeatConfig
{
    public bool Controllable;
}

public class EntitySeat
{
    public SeatConfig Config = new SeatConfig();
    public Entity Passenger;
}

public class EntityBehaviorSeatable : EntityBehavior
{
    public EntityBehaviorSeatable(Entity entity) : base(entity)
    {
    }

    public EntitySeat[] Seats = new EntitySeat[0];

    public override string PropertyName() => "seatable";
}

public class EntityBoat : Entity
{
    public bool unfurlSails;
    public double ForwardSpeed;
    public double AngularVelocity;

    // The motion the seats' controls ask for: X forward speed, Y turning.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vec2d SeatsToMotion(float dt)
    {
        return new Vec2d(ForwardSpeed, AngularVelocity);
    }
}

public interface IPointOfInterest
{
    Vec3d Position { get; }
    string Type { get; }
}

public class CreatureDiet
{
    public EnumFoodCategory[] FoodCategories = new EnumFoodCategory[0];
    public string[] FoodTags = new string[0];
}

public class POIRegistry : ModSystem
{
    public List<IPointOfInterest> Pois = new List<IPointOfInterest>();

    public void AddPOI(IPointOfInterest poi)
    {
        Pois.Add(poi);
    }

    public void RemovePOI(IPointOfInterest poi)
    {
        Pois.Remove(poi);
    }

    // The nearest point within the radius that the matcher accepts, or null.
    public IPointOfInterest GetNearestPoi(Vec3d centerPos, float radius, Func<IPointOfInterest, bool> poiMatcher)
    {
        IPointOfInterest nearest = null;
        double best = (double)radius * radius;
        foreach (IPointOfInterest poi in Pois)
        {
            Vec3d at = poi?.Position;
            if (at == null) continue;
            double dx = at.X - centerPos.X, dy = at.Y - centerPos.Y, dz = at.Z - centerPos.Z;
            double distance = dx * dx + dy * dy + dz * dz;
            if (distance > best || !poiMatcher(poi)) continue;
            best = distance;
            nearest = poi;
        }
        return nearest;
    }
}

public class BlockEntityAnimalTrap : BlockEntity, IAnimalFoodSource, IPointOfInterest
{
    public Vec3d Position => Pos == null ? null : new Vec3d(Pos.X + 0.5, Pos.Y + 0.5, Pos.Z + 0.5);
    public string Type { get; set; } = "food";
    public ItemStack Bait;

    // Suitable while its bait is a food of one of the diet's categories.
    public bool IsSuitableFor(Entity entity, CreatureDiet diet)
    {
        FoodNutritionProperties food = Bait?.Collectible?.NutritionProps;
        return food != null && diet?.FoodCategories != null && Array.IndexOf(diet.FoodCategories, food.FoodCategory) >= 0;
    }
}

public class FailedAttempt
{
    public long LastTryMs;
    public int Count;
}

public class AiTaskBase
{
    public EntityAgent entity;

    public AiTaskBase()
    {
    }

    public AiTaskBase(EntityAgent entity)
    {
        this.entity = entity;
    }

    public virtual bool ShouldExecute()
    {
        return false;
    }

    public virtual bool ContinueExecute(float dt)
    {
        return false;
    }
}

public class AiTaskSeekFoodAndEat : AiTaskBase
{
    public EntityBehaviorMultiplyBase bhMultiply;
    public IAnimalFoodSource targetPoi;
    public POIRegistry porregistry;
    public Dictionary<IAnimalFoodSource, FailedAttempt> failedSeekTargets = new Dictionary<IAnimalFoodSource, FailedAttempt>();
    public CreatureDiet Diet;
    public float seekingRange = 48f;

    public AiTaskSeekFoodAndEat()
    {
    }

    public AiTaskSeekFoodAndEat(EntityAgent entity) : base(entity)
    {
        bhMultiply = entity?.GetBehavior<EntityBehaviorMultiplyBase>();
    }

    // While the animal wants to eat: the nearest food point in range, skipping ones that failed 4 times in the last minute.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool ShouldExecute()
    {
        if (bhMultiply != null && !bhMultiply.ShouldEat) return false;
        if (porregistry == null || entity == null) return false;
        long now = entity.World?.ElapsedMilliseconds ?? 0;
        targetPoi = porregistry.GetNearestPoi(entity.Pos.XYZ, seekingRange, poi =>
        {
            if (poi is not IAnimalFoodSource food || poi.Type != "food") return false;
            return !failedSeekTargets.TryGetValue(food, out FailedAttempt attempt) || attempt.Count < 4 || attempt.LastTryMs < now - 60000L;
        }) as IAnimalFoodSource;
        return targetPoi != null;
    }

    // Goes on while there is a target and the animal still wants to eat.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override bool ContinueExecute(float dt)
    {
        if (bhMultiply != null && !bhMultiply.ShouldEat) return false;
        return targetPoi != null;
    }
}
