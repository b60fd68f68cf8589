namespace Valvalix.Patch;

/// <summary>
/// The publisher's catalog of games: <c>catalog.json</c> with <c>catalog.json.sig</c> beside it, signed as the manifests are.
/// Card art is fetched relative to the catalog's address, checked against its hash and kept in the launcher's state.
/// </summary>
public sealed class CatalogClient(ReleaseClient client, IReadOnlyList<string> urls, IReadOnlyDictionary<string, string> trustedKeys,
    string stateDir, EngineLog log)
{
    // The address the catalog came from: the cards are found beside it.
    Uri? source;

    /// <summary>The signed catalog, or null when no address answers or what came is rejected (logged).</summary>
    public async Task<Catalog?> FetchAsync(CancellationToken ct)
    {
        foreach (var u in urls)
        {
            if (!Uri.TryCreate(u, UriKind.Absolute, out var url)) { log.Warn($"catalog: '{u}' is not an address"); continue; }
            byte[] body, sig;
            try
            {
                body = await client.GetAsync(url, ct).ConfigureAwait(false);
                sig = await client.GetAsync(new Uri(url + ".sig"), ct).ConfigureAwait(false);
            }
            catch (Exception e) when (ReleaseClient.IsNetwork(e, ct))
            {
                log.Warn($"catalog: {url} unreachable: {e.Message}");
                continue;
            }
            try
            {
                var catalog = ReleaseClient.Verify(body, sig, trustedKeys, "catalog",
                    static b => System.Text.Json.JsonSerializer.Deserialize(b, ReleaseJsonContext.Default.Catalog)
                        ?? throw new ManifestRejectedException("The catalog is empty.", RejectReason.Content));
                source = url;
                return catalog;
            }
            catch (Exception e) when (e is ManifestRejectedException or System.Text.Json.JsonException)
            {
                log.Error($"catalog: {url} rejected: {e.Message}", e);
                return null;
            }
        }
        return null;
    }

    /// <summary>The local file of the game's card art, or null when there is none or it couldn't be had.</summary>
    public async Task<string?> CardFileAsync(CatalogGame game, CancellationToken ct)
    {
        if (source is null || game.Card is not { Path.Length: > 0 } card || !BrandInfo.IsValidSlug(game.Slug)) return null;
        var file = Path.Combine(stateDir, "cards", game.Slug + Path.GetExtension(card.Path));
        if (File.Exists(file) && Hex.Sha256File(file) == card.Sha256) return file;
        try
        {
            var bytes = await client.GetAsync(new Uri(source, card.Path), ct).ConfigureAwait(false);
            if (Hex.Sha256(bytes) != card.Sha256)
            {
                log.Warn($"catalog: the card of {game.Slug} doesn't match its hash");
                return null;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            await File.WriteAllBytesAsync(file, bytes, ct).ConfigureAwait(false);
            return file;
        }
        catch (Exception e) when (ReleaseClient.IsNetwork(e, ct) || e is UnauthorizedAccessException)
        {
            log.Warn($"catalog: the card of {game.Slug} couldn't be had: {e.Message}");
            return null;
        }
    }
}
