// Stand-in for the game's Vintagestory.API.Util types (plain skeleton, filled from the mod's calls).
using Vintagestory.API.Common;
namespace Vintagestory.API.Util;

public class ArrayExtensions { }
