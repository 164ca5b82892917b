// Stand-in for the Dead mod: a corpse's contents and its rot.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Dead.Behaviors;

public class EntityBehaviorDeadContents : EntityBehavior
{
    public InventoryGeneric Inventory;

    public EntityBehaviorDeadContents(Entity entity) : base(entity)
    {
        Inventory = new InventoryGeneric(16, "deadcontents", entity.EntityId.ToString(), entity.Api);
    }

    public override string PropertyName() => "deadcontents";

    public bool IsEmpty() => Inventory.All(slot => slot.Empty);
}

public class EntityBehaviorDeadExpire : EntityBehavior
{
    private DeadModSystem deadMod;
    public double RotHours;

    public EntityBehaviorDeadExpire(Entity entity) : base(entity)
    {
        deadMod = entity.Api.ModLoader.GetModSystem<DeadModSystem>();
    }

    public override string PropertyName() => "deadexpire";

    // The rot at which a body that lasts expireDays is gone.
    public double TargetRotHours(float expireDays) => expireDays * entity.World.Calendar.HoursPerDay;

    // Adds the hours passed to the corpse's rot and returns the rot.
    public double AdvanceRot(double hours) => RotHours += hours;
}
