// Stand-in for the game's Vintagestory.API.Config types (plain skeleton, filled from the mod's calls).
using Vintagestory.API.Common;
namespace Vintagestory.API.Config;

public class Lang { }
