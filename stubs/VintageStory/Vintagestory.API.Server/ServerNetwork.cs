// Stand-in for the game's Vintagestory.API.Server types: the server's network channels.
using Vintagestory.API.Common;

namespace Vintagestory.API.Server;

public delegate void NetworkClientMessageHandler<T>(IServerPlayer fromPlayer, T packet);

public interface IServerNetworkAPI : INetworkAPI
{
    new IServerNetworkChannel GetChannel(string channelName);
}

public interface IServerNetworkChannel : INetworkChannel
{
    IServerNetworkChannel SetMessageHandler<T>(NetworkClientMessageHandler<T> messageHandler);
    void SendPacket<T>(T message, params IServerPlayer[] players);
}
