// Stand-in for the game's core API of Vintagestory.API.Common: ICoreAPI, events, network channels, mod loader, assets, chat commands.
namespace Vintagestory.API.Common;

public interface ICoreAPI
{
    EnumAppSide Side { get; }
    IWorldAccessor World { get; }
    ILogger Logger { get; }
    string DataBasePath { get; }
    IModLoader ModLoader { get; }
    IEventAPI Event { get; }
    INetworkAPI Network { get; }
    IChatCommandApi ChatCommands { get; }
    IAssetManager Assets { get; }
    Dictionary<string, object> ObjectCache { get; }

    T LoadModConfig<T>(string filename);
    void StoreModConfig<T>(T jsonSerializeableData, string filename);

    void RegisterBlockClass(string blockClassName, Type blockType);
    void RegisterBlockEntityClass(string className, Type blockentityType);
    void RegisterBlockBehaviorClass(string className, Type blockBehaviorType);
    void RegisterBlockEntityBehaviorClass(string className, Type blockEntityBehaviorType);
    void RegisterItemClass(string itemClassName, Type itemType);
    void RegisterCollectibleBehaviorClass(string className, Type collectibleBehaviorType);
}

public interface IEventAPI
{
    long RegisterGameTickListener(Action<float> onGameTick, int millisecondInterval, int initialDelayOffsetMs = 0);
    long RegisterCallback(Action<float> onDelayedCallback, int millisecondDelay);
}

public interface INetworkAPI
{
    INetworkChannel RegisterChannel(string channelName);
    INetworkChannel GetChannel(string channelName);
}

public interface INetworkChannel
{
    INetworkChannel RegisterMessageType<T>();
}

public interface IModLoader
{
    T GetModSystem<T>(bool withInheritance = true) where T : ModSystem;
    ModSystem GetModSystem(string fullName);
    bool IsModEnabled(string modID);
}

public interface IAssetManager
{
    IAsset TryGet(AssetLocation location);
}

public interface IAsset
{
    T ToObject<T>();
}

public delegate void ActionConsumable<T>(T t);

public enum EnumChatType
{
    Notification,
    CommandError,
}

public delegate TextCommandResult OnCommandDelegate(TextCommandCallingArgs args);

public interface IChatCommandApi
{
    CommandArgumentParsers Parsers { get; }
    IChatCommand Create(string commandName);
}

public interface IChatCommand
{
    IChatCommand WithDescription(string description);
    IChatCommand RequiresPrivilege(string privilege);
    IChatCommand RequiresPlayer();
    IChatCommand WithArgs(params ICommandArgumentParser[] parsers);
    IChatCommand HandleWith(OnCommandDelegate handler);
    IChatCommand BeginSubCommand(string name);
    IChatCommand EndSubCommand();
}

public interface ICommandArgumentParser
{
    string ArgName { get; }
    bool IsMandatoryArg { get; }
    object GetValue();
    void SetValue(object data);
}

public class FloatArgParser : ICommandArgumentParser
{
    public string ArgName { get; }
    public bool IsMandatoryArg { get; }
    public float DefaultValue;
    public float Value;

    public FloatArgParser(string argName, float defaultValue, bool isMandatoryArg)
    {
        ArgName = argName;
        DefaultValue = defaultValue;
        Value = defaultValue;
        IsMandatoryArg = isMandatoryArg;
    }

    public object GetValue() => Value;

    public void SetValue(object data) => Value = data == null ? DefaultValue : Convert.ToSingle(data, System.Globalization.CultureInfo.InvariantCulture);
}

public class CommandArgumentParsers
{
    public ICommandArgumentParser OptionalFloat(string argName, float defaultValue = 0)
    {
        return new FloatArgParser(argName, defaultValue, false);
    }
}

public class Caller
{
    public IPlayer Player;
}

public class TextCommandCallingArgs
{
    public Caller Caller;
    public List<ICommandArgumentParser> Parsers = new List<ICommandArgumentParser>();

    public object this[int index] => Parsers[index].GetValue();
}

public enum EnumCommandStatus
{
    Success,
    Error,
}

public class TextCommandResult
{
    public EnumCommandStatus Status;
    public string StatusMessage;

    public static TextCommandResult Success(string message = "")
    {
        return new TextCommandResult { Status = EnumCommandStatus.Success, StatusMessage = message };
    }

    public static TextCommandResult Error(string message)
    {
        return new TextCommandResult { Status = EnumCommandStatus.Error, StatusMessage = message };
    }
}
