/*
 * Checks whether the game server is up by starting a LiteNetLib client, connecting with the given
 * key and polling on a worker thread until the server accepts, disconnects, the timeout passes or
 * the caller cancels. The two listener handlers set locals that the poll loop reads, and the round
 * trip is the stopwatch time from just before the connect call to the accept. The client is
 * stopped on every way out, and the caught failures each become a ServerStatus with a sentence.
 */
using System.Diagnostics;
using LiteNetLib;

namespace Valvalix.Patch;

/// <summary>
/// Asks the game server whether it is up: a LiteNetLib connection carrying the brand's connection key, timed from the
/// request to the server's accept, then closed. Every way it can go wrong is a <see cref="ServerStatus"/> with a sentence.
/// </summary>
public static class ServerPing
{
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(3);

    public static Task<ServerStatus> PingAsync(ServerEndpoint endpoint, string connectionKey, TimeSpan timeout, EngineLog? log, CancellationToken ct) =>
        Task.Run(() => Ping(endpoint, connectionKey, timeout, log, ct), ct);

    static ServerStatus Ping(ServerEndpoint endpoint, string connectionKey, TimeSpan timeout, EngineLog? log, CancellationToken ct)
    {
        var name = Brand.Current.Server?.Name.ToLowerInvariant() ?? "server";
        var listener = new EventBasedNetListener();
        var client = new NetManager(listener);
        int? ms = null;
        DisconnectReason? refused = null;
        var clock = new Stopwatch();
        // Clamped to at least 1, so an accept after 0.4 ms reports 1 ms.
        listener.PeerConnectedEvent += _ => ms = Math.Max(1, (int)clock.ElapsedMilliseconds);
        listener.PeerDisconnectedEvent += (_, info) => refused = info.Reason;
        try
        {
            if (!client.Start()) return new ServerStatus(false, null, "The launcher couldn't open a connection to the " + name + ".");
            clock.Start();
            if (client.Connect(endpoint.Host, endpoint.Port, connectionKey) is null)
                return new ServerStatus(false, null, $"The {name} at {endpoint} couldn't be asked.");
            // Ends at the first accept, disconnect or timeout; the 10 ms sleep between polls
            // bounds how soon either is seen.
            while (ms is null && refused is null && clock.Elapsed < timeout)
            {
                ct.ThrowIfCancellationRequested();
                client.PollEvents();
                Thread.Sleep(10);
            }
            if (ms is { } rtt) return new ServerStatus(true, rtt, null);
            log?.Info($"ping {endpoint}: {refused?.ToString() ?? "no answer"}");
            // Only a rejected connection is blamed on the key; no disconnect at all means the
            // timeout ran out, and a 3-second timeout reads "3 seconds".
            return refused switch
            {
                DisconnectReason.ConnectionRejected => new ServerStatus(false, null, $"The {name} refused this launcher's key."),
                null => new ServerStatus(false, null, $"The {name} didn't answer within {timeout.TotalSeconds:0} seconds."),
                _ => new ServerStatus(false, null, $"The {name} didn't answer."),
            };
        }
        catch (Exception e) when (e is System.Net.Sockets.SocketException or ArgumentException or FormatException or InvalidOperationException)
        {
            log?.Warn($"ping {endpoint} failed: {e.Message}");
            return new ServerStatus(false, null, $"The {name} at {endpoint} couldn't be found.");
        }
        finally { client.Stop(); }
    }
}
