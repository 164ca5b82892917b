// Stand-in for the game's Vintagestory.API.Common types (plain skeleton, filled from the mod's calls).
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
namespace Vintagestory.API.Common;


public class AssetLocation { }
public class Block : CollectibleObject { }
public class BlockBehavior : CollectibleBehavior { }
public class BlockEntity { }
public class BlockEntityBehavior { }
public class CollectibleBehavior { }
public class CollectibleObject { }
public class CraftingRecipeIngredient { }
public class GridRecipe : RecipeBase { }
public interface IBlockAccessor { }
public interface ICoreAPI { }
public interface IPlayer { }
public interface IWorldAccessor { }
public class InventoryBase { }
public class InventoryGeneric : InventoryBase { }
public class Item : CollectibleObject { }
public class ItemSlot { }
public class ItemStack { }
public class ModSystem { }
public enum EnumAppSide { }
public enum EnumHandHandling { }
public enum EnumHandling { }
public enum EnumItemUseCancelReason { }
public enum EnumTransitionType { }
public enum EnumFoodCategory { }
public class BlockSelection { }
public class EntitySelection { }
public class DamageSource { }
public class TextCommandCallingArgs { }
public class TextCommandResult { }
public class RecipeBase { }
public class Shape { }
public interface IAnimalFoodSource { }
public class EntityAgent : Entity { }
public class EntityPlayer : EntityAgent { }
public class BagInventory { }
public class ItemSlotBagContent : ItemSlot { }
public class ColorMapData { }
public class ItemStackRandomizer { }
public class JsonObject { }
public class AABBIntersectionTest { }
public class BlockFilter { }
