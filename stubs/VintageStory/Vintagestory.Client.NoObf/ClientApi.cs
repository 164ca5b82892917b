// Stand-in for the game's client API implementation: the client's core API, events, network channels, player, input, settings, rendering and GUI.
using Cairo;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.Common;
using Vintagestory.Server;

namespace Vintagestory.Client.NoObf;

public class ClientCoreAPI : CoreAPIBase, ICoreClientAPI
{
    public readonly ClientMain Client;
    public readonly ClientEventAPI ClientEvent = new();
    public readonly ClientNetworkAPI ClientNetwork = new();
    public readonly List<(string Code, string Text)> IngameErrors = new();
    public readonly List<string> ChatMessages = new();

    public ClientCoreAPI(string dataBasePath, AssetManager assets) : base(EnumAppSide.Client, dataBasePath, assets)
    {
        Client = new ClientMain(this);
        Client.PacketHandlers[36] = Client.HandleEntityDespawn;
    }

    public override IWorldAccessor World => Client;
    public override IEventAPI Event => ClientEvent;
    public override INetworkAPI Network => ClientNetwork;
    IClientWorldAccessor ICoreClientAPI.World => Client;
    IClientEventAPI ICoreClientAPI.Event => ClientEvent;
    IClientNetworkAPI ICoreClientAPI.Network => ClientNetwork;
    public IGuiAPI Gui { get; } = new GuiAPI();
    public IRenderAPI Render { get; } = new RenderAPI();
    public IInputAPI Input { get; } = new InputAPI();
    public ISettings Settings { get; } = new Settings();
    public ITesselatorManager TesselatorManager { get; } = new TesselatorManager();
    public bool IsGamePaused { get; set; }
    public long InWorldEllapsedMilliseconds => Client.ElapsedMilliseconds;

    public void TriggerIngameError(object sender, string errorCode, string text) => IngameErrors.Add((errorCode, text));
    public void ShowChatMessage(string message) => ChatMessages.Add(message);
}

public class ClientEventAPI : EventAPI, IClientEventAPI
{
    public readonly List<(IRenderer Renderer, EnumRenderStage Stage)> Renderers = new();

    public event Action<IClientPlayer> PlayerEntitySpawn;
    public event Action BlockTexturesLoaded;

    /// <summary>
    /// Only records the pair in Renderers and never calls the renderer, whereas the game calls it
    /// every frame at that render stage.
    /// </summary>
    public void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null) => Renderers.Add((renderer, renderStage));
    public void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage) => Renderers.Remove((renderer, renderStage));

    public void TriggerPlayerEntitySpawn(IClientPlayer player) => PlayerEntitySpawn?.Invoke(player);
    public void TriggerBlockTexturesLoaded() => BlockTexturesLoaded?.Invoke();
}

public class ClientNetworkAPI : IClientNetworkAPI
{
    public readonly Dictionary<string, ClientNetworkChannel> Channels = new();
    public ServerNetworkAPI Server;
    public ServerPlayer Player;

    public INetworkChannel RegisterChannel(string channelName) => Channels[channelName] = new ClientNetworkChannel(this, channelName);
    public IClientNetworkChannel GetChannel(string channelName) => Channels.GetValueOrDefault(channelName);
    INetworkChannel INetworkAPI.GetChannel(string channelName) => GetChannel(channelName);
}

// A packet goes through protobuf, as on the wire, to the server's channel of the same name, from this client's player.
public class ClientNetworkChannel(ClientNetworkAPI network, string name) : IClientNetworkChannel
{
    public readonly Dictionary<Type, Delegate> Handlers = new();

    public INetworkChannel RegisterMessageType<T>() => this;

    public IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler)
    {
        Handlers[typeof(T)] = handler;
        return this;
    }

    public void SendPacket<T>(T message)
    {
        // The packet reaches the server's handler at once, inside this call, whereas in the game
        // it goes over the connection and the server handles it later on its own thread.
        network.Server?.Channels.GetValueOrDefault(name)?.Receive(network.Player, Serializer.DeepClone(message));
    }

    public void Receive<T>(T message)
    {
        (Handlers.GetValueOrDefault(typeof(T)) as NetworkServerMessageHandler<T>)?.Invoke(message);
    }
}

public class ClientPlayer(ClientMain client, string uid, string name, long entityId) : PlayerBase(client, uid, name, entityId), IClientPlayer
{
}

public class InputAPI : IInputAPI
{
    public float MouseYaw { get; set; }
    public float MousePitch { get; set; }
    public bool MouseGrabbed { get; set; } = true;
}

public class Settings : ISettings
{
    public ISettingsClass<bool> Bool { get; } = new SettingsClass<bool>();
}

public class SettingsClass<T> : ISettingsClass<T>
{
    public readonly Dictionary<string, T> Values = new();

    public T Get(string key, T defaultValue = default) => Values.TryGetValue(key, out T value) ? value : defaultValue;
    public void Set(string key, T value) => Values[key] = value;
}

public class RenderAPI : IRenderAPI
{
    public readonly List<(int Texture, double X, double Y, double Width, double Height, float Z, Vec4f Color)> Rendered = new();

    public void RenderTexture(int textureid, double posX, double posY, double width, double height, float z = 50, Vec4f color = null) => Rendered.Add((textureid, posX, posY, width, height, z, color));
    /// <summary>
    /// Does nothing here; the game frees the OpenGL texture with that id.
    /// </summary>
    public void GLDeleteTexture(int textureId) { }
}

public class GuiAPI : IGuiAPI
{
    private int nextTextureId;

    public List<GuiDialog> OpenedGuis { get; } = new();
    /// <summary>
    /// Ignores the surface and linearMag and only hands out the next counter value, starting at 1;
    /// the game uploads the surface to the GPU and returns the id of a real texture.
    /// </summary>
    public int LoadCairoTexture(ImageSurface surface, bool linearMag) => ++nextTextureId;
}

public class TesselatorManager : ITesselatorManager
{
    private readonly Dictionary<Block, MeshData> defaultMeshes = new();

    // A block's default mesh, one cube (6 faces of 4 vertices) shared by every placed block of the type.
    public MeshData GetDefaultBlockMesh(Block block) =>
        defaultMeshes.TryGetValue(block, out MeshData mesh) ? mesh : defaultMeshes[block] = new MeshData(24, 36) { VerticesCount = 24, IndicesCount = 36 };
}
