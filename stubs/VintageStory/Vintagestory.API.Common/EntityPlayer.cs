// Stand-in for the game's players and living entities of Vintagestory.API.Common: IPlayer, EntityAgent, EntityPlayer, damage.
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Common;

public interface IPlayer
{
    string PlayerUID { get; }
    string PlayerName { get; }
    EntityPlayer Entity { get; }
    IPlayerInventoryManager InventoryManager { get; }
    IWorldPlayerData WorldData { get; }
    BlockSelection CurrentBlockSelection { get; }
}

public interface IPlayerInventoryManager
{
    ItemSlot ActiveHotbarSlot { get; }
    IInventory GetOwnInventory(string className);
    bool TryGiveItemstack(ItemStack itemstack);
}

public interface IWorldPlayerData
{
    EnumGameMode CurrentGameMode { get; set; }
}

/// <summary>
/// The game's EnumGameMode also has Guest and Spectator modes, which this stub lacks.
/// </summary>
public enum EnumGameMode
{
    Survival,
    Creative,
}

public class EntityControls
{
    public bool ShiftKey;
    public bool Sneak;
}

public class EntityAgent : Entity
{
    public EntityControls Controls = new EntityControls();

    public virtual ItemSlot LeftHandItemSlot { get; set; }

    public virtual ItemSlot RightHandItemSlot { get; set; }
}

public class EntityPlayer : EntityAgent
{
    public IPlayer Player;
}

public enum EnumDamageType
{
    Gravity,
    Heal,
}

public class DamageSource
{
    public EnumDamageType Type;
}

public interface IAnimalFoodSource
{
}
