// Stand-in for the game's client API: ICoreClientAPI, the client world, player, events, network, input and settings.
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;

namespace Vintagestory.API.Client;

public interface ICoreClientAPI : ICoreAPI
{
    new IClientWorldAccessor World { get; }
    new IClientEventAPI Event { get; }
    new IClientNetworkAPI Network { get; }
    IGuiAPI Gui { get; }
    IRenderAPI Render { get; }
    IInputAPI Input { get; }
    ISettings Settings { get; }
    ITesselatorManager TesselatorManager { get; }
    bool IsGamePaused { get; }
    long InWorldEllapsedMilliseconds { get; }

    void TriggerIngameError(object sender, string errorCode, string text);
    void ShowChatMessage(string message);
}

public interface IClientWorldAccessor : IWorldAccessor
{
    IClientPlayer Player { get; }
    Dictionary<long, Entity> LoadedEntities { get; }
}

public interface IClientPlayer : IPlayer { }

public interface IClientEventAPI : IEventAPI
{
    event Action<IClientPlayer> PlayerEntitySpawn;
    event Action BlockTexturesLoaded;

    void RegisterRenderer(IRenderer renderer, EnumRenderStage renderStage, string profilingName = null);
    void UnregisterRenderer(IRenderer renderer, EnumRenderStage renderStage);
}

public delegate void NetworkServerMessageHandler<T>(T packet);

public interface IClientNetworkAPI : INetworkAPI
{
    new IClientNetworkChannel GetChannel(string channelName);
}

public interface IClientNetworkChannel : INetworkChannel
{
    IClientNetworkChannel SetMessageHandler<T>(NetworkServerMessageHandler<T> handler);
    void SendPacket<T>(T message);
}

public interface IInputAPI
{
    float MouseYaw { get; set; }
    float MousePitch { get; set; }
    bool MouseGrabbed { get; }
}

public interface ISettings
{
    ISettingsClass<bool> Bool { get; }
}

public interface ISettingsClass<T>
{
    T Get(string key, T defaultValue = default);
    void Set(string key, T value);
}

/// <summary>
/// The stub lists only four render stages, so their numeric values differ from the game's enum,
/// which has many more stages between these.
/// </summary>
public enum EnumRenderStage { Before, Opaque, Ortho, Done }

public interface IRenderer : IDisposable
{
    double RenderOrder { get; }
    int RenderRange { get; }
    void OnRenderFrame(float deltaTime, EnumRenderStage stage);
}
