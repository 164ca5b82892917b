// Stand-in for the game's collectibles, blocks, items, inventories and recipes of Vintagestory.API.Common.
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
public class CollectibleBehavior { }
public class CollectibleObject { }
public class CraftingRecipeIngredient { }
public class GridRecipe : RecipeBase { }
public class InventoryBase { }
public class InventoryGeneric : InventoryBase { }
public class Item : CollectibleObject { }
public class ItemSlot { }
public class ItemStack { }
public enum EnumHandHandling { }
public enum EnumHandling { }
public enum EnumItemUseCancelReason { }
public enum EnumTransitionType { }
public enum EnumFoodCategory { }
public class RecipeBase { }
public class Shape { }
public class BagInventory { }
public class ItemSlotBagContent : ItemSlot { }
public class ColorMapData { }
public class ItemStackRandomizer { }
public class JsonObject { }
