using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Valvalix.Patch;

/// <summary>
/// Talks to the release store. Layout: <c>{base}{target}/{channel}/manifest.json</c> with <c>manifest.json.sig</c> beside it,
/// and every chunk, encoded, at <c>{base}chunks/{hash}</c>. The mirrors are tried in order. A manifest is used only when its
/// signature holds under one of the trusted keys, it is the build asked for, and it passes <see cref="ManifestValidator"/>;
/// a chunk only when it decodes to its hash.
/// </summary>
public sealed class ReleaseClient : IDisposable
{
    const int Attempts = 3;

    readonly IReadOnlyList<Uri> bases;
    readonly IReadOnlyDictionary<string, string> trustedKeys;
    readonly EngineLog log;
    readonly HttpClient http;

    /// <param name="trustedKeys">Key id → the public key, base64 of its SubjectPublicKeyInfo.</param>
    public ReleaseClient(IEnumerable<string> baseUrls, IReadOnlyDictionary<string, string> trustedKeys, RateLimiter limiter, EngineLog log,
        HttpMessageHandler? handler = null)
    {
        bases = baseUrls.Select(u => new Uri(u.EndsWith('/') ? u : u + "/", UriKind.Absolute)).ToList();
        if (bases.Count == 0) throw new ArgumentException("No release server address.", nameof(baseUrls));
        this.trustedKeys = trustedKeys;
        Limiter = limiter;
        this.log = log;
        http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        http.Timeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>The pause before a failed request is tried again.</summary>
    public TimeSpan RetryDelay { get; init; } = TimeSpan.FromMilliseconds(500);

    public RateLimiter Limiter { get; }

    /// <summary>The signed manifest of the newest build of <paramref name="product"/> for <paramref name="platform"/> on <paramref name="channel"/>.</summary>
    public async Task<Manifest> FetchManifestAsync(Product product, Platform platform, string channel, CancellationToken ct)
    {
        var target = ReleaseTargets.Name(product, platform);
        Exception? last = null;
        foreach (var b in bases)
        {
            var url = new Uri(b, $"{target}/{channel}/manifest.json");
            byte[] body, sig;
            try
            {
                body = await GetAsync(url, ct).ConfigureAwait(false);
                sig = await GetAsync(new Uri(url + ".sig"), ct).ConfigureAwait(false);
            }
            catch (Exception e) when (IsNetwork(e, ct))
            {
                log.Warn($"manifest: {url} unreachable: {e.Message}");
                last = e;
                continue;
            }
            var m = Verify(body, sig, trustedKeys, "release manifest", static b => Manifest.Parse(b));
            if (m.Product != product || m.Platform != platform)
                throw new ManifestRejectedException($"The store sent {m.Target} for {target}.", RejectReason.Target);
            if (m.Channel != channel)
                throw new ManifestRejectedException($"The store sent channel {m.Channel} for {channel}.", RejectReason.Target);
            if (ManifestValidator.Problems(m) is { Count: > 0 } problems)
                throw new ManifestRejectedException("The release manifest is not valid: " + string.Join("; ", problems), RejectReason.Content);
            return m;
        }
        throw new ReleaseUnreachableException($"Can't reach the {Brand.Current.Name} servers.", last);
    }

    /// <summary>
    /// Checks <paramref name="sig"/> over <paramref name="body"/>, then reads it. A document of a newer schema than
    /// this launcher speaks is refused as such, whatever else it holds.
    /// </summary>
    internal static T Verify<T>(byte[] body, byte[] sig, IReadOnlyDictionary<string, string> trustedKeys, string what, Func<byte[], T> parse)
    {
        SignatureFile? s;
        try { s = JsonSerializer.Deserialize(sig, ReleaseJsonContext.Default.SignatureFile); }
        catch (JsonException e) { throw new ManifestRejectedException($"The {what}'s signature can't be read.", e, RejectReason.Signature); }
        if (s is null || s.Alg != SignatureFile.Algorithm || !trustedKeys.TryGetValue(s.KeyId, out var key) || !VerifySignature(body, s.Sig, key))
            throw new ManifestRejectedException($"The {what}'s signature doesn't hold.", RejectReason.Signature);

        int? declared = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("schema", out var v) && v.TryGetInt32(out var n))
                declared = n;
        }
        catch (JsonException) { }
        if (declared > Manifest.CurrentSchema)
            throw new ManifestRejectedException($"The {what} is of schema {declared}; this launcher reads {Manifest.CurrentSchema}.", RejectReason.Schema);
        return parse(body);
    }

    static bool VerifySignature(byte[] body, string sig, string publicKey)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKey), out _);
            return ecdsa.VerifyData(body, Convert.FromBase64String(sig), HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is FormatException or CryptographicException) { return false; }
    }

    /// <summary>The chunk's raw bytes, decoded and checked against its hash. Every mirror is tried, each a few times.</summary>
    public async Task<byte[]> DownloadChunkAsync(ManifestChunk chunk, Action<long>? onBytes, CancellationToken ct)
    {
        var raw = new byte[chunk.S];
        var damaged = 0;
        Exception? last = null;
        for (var attempt = 0; attempt < Attempts; attempt++)
        {
            foreach (var b in bases)
            {
                var url = new Uri(b, "chunks/" + chunk.H);
                try
                {
                    var body = await GetAsync(url, ct, chunk.Z, onBytes).ConfigureAwait(false);
                    if (ChunkCodec.TryDecodeVerified(body, chunk, raw)) return raw;
                    damaged++;
                    log.Warn($"chunk {chunk.H} from {b} arrived damaged");
                }
                catch (Exception e) when (IsNetwork(e, ct))
                {
                    last = e;
                    log.Warn($"chunk {chunk.H} from {b} failed: {e.Message}");
                }
            }
            await Task.Delay(RetryDelay, ct).ConfigureAwait(false);
        }
        var all = damaged == Attempts * bases.Count;
        throw new ChunkFailedException(all ? $"Chunk {chunk.H} kept arriving damaged." : $"Chunk {chunk.H} couldn't be downloaded.", all, last);
    }

    /// <summary>The body at <paramref name="url"/>, read piece by piece through the limiter; a wrong length when one is expected is a failure.</summary>
    internal async Task<byte[]> GetAsync(Uri url, CancellationToken ct, long expected = -1, Action<long>? onBytes = null)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        using var body = new MemoryStream(expected > 0 ? (int)expected : 0);
        var buffer = new byte[64 * 1024];
        int read;
        while ((read = await stream.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            await Limiter.WaitAsync(read, ct).ConfigureAwait(false);
            body.Write(buffer, 0, read);
            onBytes?.Invoke(read);
            if (expected >= 0 && body.Length > expected) break;
        }
        return body.ToArray();
    }

    /// <summary>A failure of the connection or the server, not a cancellation by the caller.</summary>
    internal static bool IsNetwork(Exception e, CancellationToken ct) =>
        e is HttpRequestException or IOException || e is TaskCanceledException && !ct.IsCancellationRequested;

    public void Dispose() => http.Dispose();
}
