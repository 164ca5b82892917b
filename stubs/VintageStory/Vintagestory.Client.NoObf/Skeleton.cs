// Stand-in for the game's Vintagestory.Client.NoObf types (plain skeleton, filled from the mod's calls).
using Vintagestory.API.Common;
namespace Vintagestory.Client.NoObf;

public class ClientMain { }
