// Stand-in for the game's mod loading of Vintagestory.API.Common: ModSystem, Mod, ModInfo, ILogger, EnumAppSide.
using Vintagestory.API.Client;
using Vintagestory.API.Server;

namespace Vintagestory.API.Common;

public enum EnumAppSide
{
    Server = 1,
    Client = 2,
}

public interface ILogger
{
    void Notification(string format, params object[] args);
    void Warning(string format, params object[] args);
    void Error(string format, params object[] args);
    void Debug(string format, params object[] args);
    void Audit(string format, params object[] args);
}

public class ModInfo
{
    public string ModID;
}

public class Mod
{
    public ModInfo Info;
    public ILogger Logger;
}

public class ModSystem
{
    public Mod Mod { get; set; }

    public virtual bool ShouldLoad(EnumAppSide forSide) => true;

    /// <summary>
    /// This stub returns 0, while the game's default execute order is 0.1.
    /// </summary>
    public virtual double ExecuteOrder() => 0;

    public virtual void Start(ICoreAPI api)
    {
    }

    public virtual void StartServerSide(ICoreServerAPI api)
    {
    }

    public virtual void StartClientSide(ICoreClientAPI api)
    {
    }

    public virtual void AssetsLoaded(ICoreAPI api)
    {
    }

    public virtual void AssetsFinalize(ICoreAPI api)
    {
    }

    public virtual void Dispose()
    {
    }
}
