// Stand-in for the game's Vintagestory.API.Client types (plain skeleton, filled from the mod's calls).
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Server;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Config;
using Vintagestory.API.Util;
using Vintagestory.GameContent;
namespace Vintagestory.API.Client;


public interface ICoreClientAPI : ICoreAPI { }
public interface IClientPlayer : IPlayer { }
public interface IRenderer { }
public interface ITerrainMeshPool { }
public interface ITesselatorAPI { }
public class MeshData { }
public enum EnumRenderStage { }
public class GuiComposer { }
public class GuiElementStatbar { }
public class RichTextComponentBase { }
