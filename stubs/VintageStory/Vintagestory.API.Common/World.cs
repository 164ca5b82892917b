// Stand-in for the game's API, world, player, entity and mod-system types of Vintagestory.API.Common.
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

public class BlockEntity { }
public class BlockEntityBehavior { }
public interface IBlockAccessor { }
public interface ICoreAPI { }
public interface IPlayer { }
public interface IWorldAccessor { }
public class ModSystem { }
public enum EnumAppSide { }
public class BlockSelection { }
public class EntitySelection { }
public class DamageSource { }
public class TextCommandCallingArgs { }
public class TextCommandResult { }
public interface IAnimalFoodSource { }
public class EntityAgent : Entity { }
public class EntityPlayer : EntityAgent { }
public class AABBIntersectionTest { }
public class BlockFilter { }
