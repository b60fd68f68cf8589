// Stand-in: the publishing side of the maker's release store. It files a folder as a signed release, and a list of
// games as the signed catalog, in the layout the launcher's ReleaseClient and CatalogClient read, using the project's
// own FastCdc, ChunkCodec, Manifest and SignatureFile.
using System.Security.Cryptography;
using System.Text.Json;
using Valvalix.Patch;

namespace Valvalix.Stubs;

/// <summary>What a release says about itself beyond its files.</summary>
public sealed record ReleaseSpec(Product Product, Platform Platform, string Channel, string Version,
    string? Exe = null, IReadOnlyList<string>? Args = null, ServerEndpoint? Server = null, ReleaseNote? Note = null);

public static class StorePublisher
{
    /// <summary>Files every file under <paramref name="folder"/> as the newest release of its target and channel. The notes of the release it replaces are carried on.</summary>
    public static Manifest PublishRelease(string store, string folder, ReleaseSpec spec)
    {
        var chunksDir = Path.Combine(store, "chunks");
        Directory.CreateDirectory(chunksDir);
        var files = new List<ManifestFile>();
        foreach (var full in Directory.EnumerateFiles(folder, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
        {
            var chunks = new List<ManifestChunk>();
            using (var input = File.OpenRead(full))
            {
                var chunker = new StreamChunker(input);
                while (chunker.TryNext(out var raw))
                {
                    var hash = Hex.Sha256(raw.Span);
                    var (bytes, codec) = ChunkCodec.Encode(raw.Span);
                    var stored = Path.Combine(chunksDir, hash);
                    if (!File.Exists(stored)) File.WriteAllBytes(stored, bytes);
                    chunks.Add(new ManifestChunk { H = hash, S = raw.Length, Z = bytes.Length, C = codec });
                }
            }
            files.Add(new ManifestFile
            {
                Path = Path.GetRelativePath(folder, full).Replace(Path.DirectorySeparatorChar, '/'),
                Size = new FileInfo(full).Length,
                Sha256 = Hex.Sha256File(full),
                Exec = !OperatingSystem.IsWindows() && File.GetUnixFileMode(full).HasFlag(UnixFileMode.UserExecute),
                Chunks = chunks,
            });
        }

        var dir = Path.Combine(store, ReleaseTargets.Name(spec.Product, spec.Platform), spec.Channel);
        var manifestFile = Path.Combine(dir, "manifest.json");
        var earlier = File.Exists(manifestFile) ? Manifest.Parse(File.ReadAllBytes(manifestFile)).Notes.Where(n => n.Version != spec.Version) : [];
        var manifest = new Manifest
        {
            Schema = Manifest.CurrentSchema,
            Product = spec.Product,
            Platform = spec.Platform,
            Channel = spec.Channel,
            Version = spec.Version,
            Commit = Hex.Sha256(System.Text.Encoding.UTF8.GetBytes(spec.Version))[..7],
            Published = DateTimeOffset.UtcNow,
            Launch = spec.Exe is null ? null : new LaunchSpec { Exe = spec.Exe, Args = spec.Args ?? [] },
            Server = spec.Server,
            InstallBytes = files.Sum(f => f.Size),
            Files = files,
            Notes = (spec.Note is null ? earlier : earlier.Prepend(spec.Note)).ToList(),
        };
        Directory.CreateDirectory(dir);
        WriteSigned(manifestFile, manifest.ToJsonBytes());
        return manifest;
    }

    /// <summary>
    /// Files the catalog: each game's card art is copied into the store beside it and its hash recorded. The games come
    /// as a catalog document whose card paths name local files, relative to <paramref name="gamesFile"/>; their store
    /// addresses may be relative to <paramref name="baseUrl"/>.
    /// </summary>
    public static Catalog PublishCatalog(string store, string gamesFile, string baseUrl)
    {
        var input = JsonSerializer.Deserialize(File.ReadAllBytes(gamesFile), ReleaseJsonContext.Default.Catalog)
            ?? throw new InvalidDataException(gamesFile + " is empty.");
        var games = new List<CatalogGame>();
        foreach (var g in input.Games)
        {
            var card = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(gamesFile))!, g.Card.Path);
            var path = $"games/{g.Slug}/card{Path.GetExtension(card)}";
            Directory.CreateDirectory(Path.Combine(store, "games", g.Slug));
            File.Copy(card, Path.Combine(store, path), overwrite: true);
            games.Add(g with
            {
                StoreUrls = g.StoreUrls.Select(u => new Uri(new Uri(baseUrl), u).AbsoluteUri).ToList(),
                Card = new CatalogCard(path, Hex.Sha256File(card)),
            });
        }
        var catalog = new Catalog(Manifest.CurrentSchema, DateTimeOffset.UtcNow, games);
        Directory.CreateDirectory(store);
        WriteSigned(Path.Combine(store, "catalog.json"), JsonSerializer.SerializeToUtf8Bytes(catalog, ReleaseJsonContext.Writer.Catalog));
        return catalog;
    }

    /// <summary>The document and, beside it, its signature: ECDSA P-256 over SHA-256 of exactly these bytes.</summary>
    public static void WriteSigned(string file, byte[] body, ECDsa? key = null)
    {
        using var own = key is null ? DevKey.Load() : null;
        var signer = key ?? own!;
        File.WriteAllBytes(file, body);
        var sig = new SignatureFile { KeyId = DevKey.KeyId, Alg = SignatureFile.Algorithm, Sig = Convert.ToBase64String(signer.SignData(body, HashAlgorithmName.SHA256)) };
        File.WriteAllBytes(file + ".sig", sig.ToJsonBytes());
    }
}
