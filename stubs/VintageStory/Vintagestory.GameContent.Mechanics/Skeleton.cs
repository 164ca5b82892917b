// Stand-in for the game's Vintagestory.GameContent.Mechanics types (plain skeleton, filled from the mod's calls).
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
namespace Vintagestory.GameContent.Mechanics;


public class BEBehaviorMPBase : BlockEntityBehavior { }
public class BEBehaviorMPWaterWheel : BEBehaviorMPBase { }
public class BEBehaviorWindmillRotor : BEBehaviorMPBase { }
public class BEHelveHammer : BlockEntity { }
public class BEPulverizer : BlockEntity { }
public class BlockHelveHammer : Block { }
