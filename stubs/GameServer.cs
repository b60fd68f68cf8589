// Stand-in: the game's server. A plain LiteNetLib listener on 127.0.0.1 that accepts a connection carrying the right
// key and refuses any other; the launcher's ServerPing asks it whether it is up.
using LiteNetLib;

namespace Valvalix.Stubs;

public sealed class GameServer : IDisposable
{
    readonly NetManager server;
    readonly CancellationTokenSource stop = new();

    /// <param name="port">0 takes a free one.</param>
    public GameServer(int port, string connectionKey)
    {
        var listener = new EventBasedNetListener();
        listener.ConnectionRequestEvent += request => request.AcceptIfKey(connectionKey);
        server = new NetManager(listener);
        if (!server.Start(System.Net.IPAddress.Loopback, System.Net.IPAddress.IPv6Loopback, port))
            throw new IOException($"The game server couldn't listen on port {port}.");
        Port = server.LocalPort;
        new Thread(() =>
        {
            while (!stop.IsCancellationRequested)
            {
                server.PollEvents();
                Thread.Sleep(10);
            }
            server.Stop();
        }) { IsBackground = true }.Start();
    }

    public int Port { get; }

    public void Dispose() => stop.Cancel();
}
