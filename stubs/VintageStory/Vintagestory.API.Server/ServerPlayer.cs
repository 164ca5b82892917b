// Stand-in for the game's Vintagestory.API.Server types: the server-side player, its connection state and privileges.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server;

public interface IServerPlayer : IPlayer
{
    int ClientId { get; }
    string LanguageCode { get; }
    EnumClientState ConnectionState { get; }
    void SendMessage(int groupId, string message, EnumChatType chatType, string data = null);
    void SendIngameError(string code, string message = null, params object[] langparams);
}

public enum EnumClientState
{
    Offline,
    Connected,
    Playing
}

public static class Privilege
{
    public const string controlserver = "controlserver";
}
