// Stand-in for the game's Vintagestory.API.Datastructures types (plain skeleton, filled from the mod's calls).
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
namespace Vintagestory.API.Datastructures;


public interface ITreeAttribute { }
public class TreeAttribute : ITreeAttribute { }
