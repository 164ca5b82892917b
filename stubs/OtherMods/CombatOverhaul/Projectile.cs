// Stand-in for the CombatOverhaul mod: the projectile entity (class "CombatOverhaul:Projectile") that knows its shooter and whether it is stuck.
using Vintagestory.API.Common.Entities;

namespace CombatOverhaul.Projectiles;

public class ProjectileEntity : Entity
{
    public long ShooterId { get; set; }

    // Set once the projectile sticks in a block; a watched attribute, so clients see it.
    public bool Stuck
    {
        get => WatchedAttributes.GetBool("stuck");
        set => WatchedAttributes.SetBool("stuck", value);
    }
}
