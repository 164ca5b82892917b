// Stand-in for the game's Vintagestory.GameContent types (plain skeleton, filled from the mod's calls).
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
namespace Vintagestory.GameContent;


public class AiTaskSeekFoodAndEat { }
public class BarrelRecipe { }
public class BlockAnvil : Block { }
public class BlockBarrel : Block { }
public class BlockCookingContainer : Block { }
public class BlockEntityAnimalTrap : BlockEntity { }
public class BlockEntityAnvil : BlockEntity { }
public class BlockEntityBarrel : BlockEntity { }
public class BlockEntityBellows : BlockEntity { }
public class BlockEntityFirepit : BlockEntity { }
public class BlockEntityFruitPress : BlockEntity { }
public class BlockEntityQuern : BlockEntity { }
public class BlockLiquidContainerBase : Block { }
public class BlockMeal : Block { }
public class BlockQuern : Block { }
public class CharacterSystem : ModSystem { }
public class CollectibleBehaviorHealingItem : CollectibleBehavior { }
public class CookingRecipe { }
public class EntityBehaviorGait : EntityBehavior { }
public class EntityBehaviorHunger : EntityBehavior { }
public class EntityBehaviorMultiply : EntityBehaviorMultiplyBase { }
public class EntityBehaviorMultiplyBase : EntityBehavior { }
public enum EnumFruitPressSection { }
public class GuiDialogHandbook { }
public class GuiHandbookItemStackPage : GuiHandbookPage { }
public class GuiHandbookPage { }
public class POIRegistry : ModSystem { }
public class Trait { }
public class CharacterClass { }
public enum EnumTraitType { }
