// Stand-in: the maker's release CDN. Serves the store folder over plain HTTP on 127.0.0.1, nothing more.
using System.Net;
using System.Net.Sockets;

namespace Valvalix.Stubs;

public sealed class StoreServer : IDisposable
{
    readonly HttpListener listener = new();
    readonly string root;

    /// <param name="port">0 takes a free one.</param>
    public StoreServer(string store, int port = 0)
    {
        root = Path.GetFullPath(store);
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        Url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(Url);
        listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>The store's address, ending in '/'.</summary>
    public string Url { get; }

    async Task ServeAsync()
    {
        while (listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await listener.GetContextAsync(); }
            catch (Exception e) when (e is HttpListenerException or ObjectDisposedException or InvalidOperationException) { return; }
            _ = Task.Run(() => Answer(context));
        }
    }

    void Answer(HttpListenerContext context)
    {
        using var response = context.Response;
        try
        {
            var rel = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
            var file = Path.GetFullPath(Path.Combine(root, rel));
            if (!file.StartsWith(root + Path.DirectorySeparatorChar) || !File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            var bytes = File.ReadAllBytes(file);
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes);
        }
        catch (Exception e) when (e is HttpListenerException or IOException) { }
    }

    public void Dispose() => listener.Close();
}
