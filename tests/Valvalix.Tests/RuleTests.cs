/*
 * Calls the rules beneath the engine directly: the manifest validator, path resolver, update
 * planner, chunk codec, chunker, version comparer, brand parser, argument splitter and state
 * loaders. Chunk and Release build manifests in memory, storing each file as a single chunk
 * encoded by the codec. That lets a test change one field and look for the matching problem.
 */
using System.Text;
using Valvalix.Patch;

namespace Valvalix.Tests;

/// <summary>The rules the jobs rest on: what a manifest may say, how the planner judges the disk, the codec, version order, the brand.</summary>
public sealed class RuleTests
{
    /// <summary>
    /// H is the hash of the raw bytes and S their length, while Z is the encoded length and C is
    /// whichever codec Encode picked.
    /// </summary>
    static ManifestChunk Chunk(byte[] raw)
    {
        var (bytes, codec) = ChunkCodec.Encode(raw);
        return new ManifestChunk { H = Hex.Sha256(raw), S = raw.Length, Z = bytes.Length, C = codec };
    }

    /// <summary>
    /// A game release launches its first file, and InstallBytes is the sum of the file sizes.
    /// </summary>
    static Manifest Release(Product product, params (string Path, byte[] Bytes)[] files) => new()
    {
        Schema = 1, Product = product, Platform = Platform.Linux, Channel = "live", Version = "1.0.0", Commit = "abc",
        Published = DateTimeOffset.UnixEpoch, InstallBytes = files.Sum(f => (long)f.Bytes.Length),
        Launch = product == Product.Game ? new LaunchSpec { Exe = files[0].Path } : null,
        Files = files.Select(f => new ManifestFile { Path = f.Path, Size = f.Bytes.Length, Sha256 = Hex.Sha256(f.Bytes), Chunks = [Chunk(f.Bytes)] }).ToList(),
    };

    [Fact]
    public void TheValidatorNamesEachWayAManifestCanBeWrong()
    {
        var a = "a"u8.ToArray();
        var good = Release(Product.Game, ("run.sh", a), ("data/b", "bb"u8.ToArray()));
        Assert.Empty(ManifestValidator.Problems(good));

        // Copies the good manifest and changes only its second file, so each assertion below
        // isolates one problem.
        Manifest With(Func<ManifestFile, ManifestFile> change) => new()
        {
            Schema = good.Schema, Product = good.Product, Platform = good.Platform, Channel = good.Channel, Version = good.Version,
            Commit = good.Commit, Published = good.Published, InstallBytes = good.InstallBytes, Launch = good.Launch,
            Files = [good.Files[0], change(good.Files[1])],
        };
        ManifestFile File(string path, long size, string sha) => new() { Path = path, Size = size, Sha256 = sha, Chunks = good.Files[1].Chunks };

        // RUN.sh is reported as listed twice beside run.sh, so the duplicate check ignores case.
        Assert.Contains(ManifestValidator.Problems(With(f => File("../b", f.Size, f.Sha256))), p => p.Contains("not a plain relative path"));
        Assert.Contains(ManifestValidator.Problems(With(f => File("RUN.sh", f.Size, f.Sha256))), p => p.Contains("listed twice"));
        // The size says 3, but the chunk of "bb" holds 2 bytes.
        Assert.Contains(ManifestValidator.Problems(With(f => File(f.Path, 3, f.Sha256))), p => p.Contains("the chunks hold 2 bytes"));
        Assert.Contains(ManifestValidator.Problems(With(f => File(f.Path, f.Size, "XYZ"))), p => p.Contains("not a SHA-256"));
        // A launcher release must hold a single file; two are refused.
        Assert.Contains(ManifestValidator.Problems(Release(Product.Launcher, ("a", a), ("b", a))), p => p.Contains("exactly one file"));
    }

    [Fact]
    public void APathThatLeavesTheGameFolderIsRejected()
    {
        var root = Path.Combine(Path.GetTempPath(), "game");
        // A good path resolves under the root with its forward slashes turned into platform
        // separators.
        Assert.Equal(Path.Combine(root, "data", "x"), ManifestPaths.Resolve(root, "data/x"));
        // Each of these is rejected: parent steps, an absolute path, a backslash, a drive-relative
        // path, an empty segment and the empty path.
        foreach (var bad in new[] { "../x", "/etc/passwd", "a/../../x", "a\\b", "C:x", "a//b", "" })
            Assert.Throws<ManifestRejectedException>(() => ManifestPaths.Resolve(root, bad));
    }

    [Fact]
    public void ThePlannerTrustsRecordsOnlyInQuickModeAndReusesVerifiedStagedFiles()
    {
        var dir = Directory.CreateTempSubdirectory("valvalix-plan-").FullName;
        try
        {
            var (game, staging) = (Path.Combine(dir, "game"), Path.Combine(dir, "staging"));
            byte[] one = Rig.Random(1000, 1), two = Rig.Random(1000, 2), three = Rig.Random(1000, 3);
            var target = Release(Product.Game, ("one", one), ("two", two), ("three", three));
            Directory.CreateDirectory(game);
            Directory.CreateDirectory(staging);
            // "one" is on disk with the wrong bytes but the right size; "two" is staged whole; "three" is staged damaged.
            File.WriteAllBytes(Path.Combine(game, "one"), two);
            File.WriteAllBytes(Path.Combine(staging, "two"), two);
            File.WriteAllBytes(Path.Combine(staging, "three"), one);
            var cache = new StagingCache(Path.Combine(dir, "chunks"));

            // With no previous manifest, quick mode marks the same-sized but wrong "one" as
            // current and the damaged staged "three" as staged; a scan hashes both and marks them
            // needed.
            var quick = UpdatePlanner.Build(target, null, game, staging, cache, scan: false, repair: false);
            var scan = UpdatePlanner.Build(target, null, game, staging, cache, scan: true, repair: false);

            Assert.Equal([FileStatus.Current, FileStatus.Staged, FileStatus.Staged], quick.Files.Select(f => f.Status));
            Assert.Equal([FileStatus.Needed, FileStatus.Staged, FileStatus.Needed], scan.Files.Select(f => f.Status));
            // The scan also deleted the damaged staged copy.
            Assert.False(File.Exists(Path.Combine(staging, "three")));
            // The game's "one" is read for its chunk, which fails its hash: downloaded instead.
            Assert.Equal(ChunkSource.Download, scan.Chunks[Hex.Sha256(one)].Source);
        }
        finally { FileOps.TryDeleteDirectory(dir); }
    }

    [Fact]
    public void TheCodecKeepsWhatDoesNotShrinkRawAndRefusesAChunkThatIsNotItsHash()
    {
        // 35,000 bytes of repeated text compress well, so Encode picks Brotli; seeded random bytes
        // don't shrink, so it keeps them raw.
        var text = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Repeat("valley ", 5000)));
        var noise = Rig.Random(5000, 4);
        var (packed, codec) = ChunkCodec.Encode(text);
        Assert.Equal(ChunkCodec.Brotli, codec);
        Assert.Equal(ChunkCodec.Raw, ChunkCodec.Encode(noise).Codec);

        var chunk = Chunk(text);
        var into = new byte[text.Length];
        Assert.True(ChunkCodec.TryDecodeVerified(packed, chunk, into));
        Assert.Equal(text, into);
        // After one bit of the compressed data is flipped, decoding must fail.
        packed[^1] ^= 1;
        Assert.False(ChunkCodec.TryDecodeVerified(packed, chunk, into));
        // Raw bytes whose hash isn't the chunk's are refused as well.
        Assert.False(ChunkCodec.TryDecodeVerified(noise, Chunk(Rig.Random(5000, 5)), new byte[5000]));
    }

    [Fact]
    public void ChunkBoundariesFollowTheContentSoAnInsertionChangesOnlyNearbyChunks()
    {
        var data = Rig.Random(8_000_000, 6);
        // 10 new bytes are inserted at offset 100 of an 8,000,000-byte file.
        var edited = data.Take(100).Concat(Rig.Random(10, 7)).Concat(data.Skip(100)).ToArray();
        static List<string> Chunks(byte[] bytes)
        {
            var chunker = new StreamChunker(new MemoryStream(bytes));
            var list = new List<string>();
            while (chunker.TryNext(out var c)) list.Add(Hex.Sha256(c.Span));
            return list;
        }
        var before = Chunks(data);
        var after = Chunks(edited);
        Assert.True(before.Count > 3);
        // Exactly one of the original chunks is missing from the edited file's list, so the
        // boundaries after the insertion realign.
        Assert.Equal(before.Count - 1, after.Intersect(before).Count());
    }

    [Fact]
    public void VersionsCompareNumberByNumber()
    {
        var v = VersionComparer.Instance;
        // Parts compare as numbers, so 10 beats 9 even though "0.10" sorts before "0.9" as text;
        // "1.0" sorts below "1.0.1".
        Assert.True(v.Compare("0.10.0", "0.9.5") > 0);
        Assert.True(v.Compare("1.0", "1.0.1") < 0);
        Assert.Equal(0, v.Compare("2.1.3", "2.1.3"));
    }

    [Fact]
    public void ABrandNamesTheFieldItBreaks()
    {
        // A brand with every required field; the unknown "future" field must not cause an error.
        var good = """
            { "schema": 1, "slug": "valvalix", "name": "Valvalix", "tagline": "t", "homePage": "https://e.example/", "storeUrls": ["https://e.example/"],
              "catalogUrls": [], "install": { "windowsDir": "V", "linuxDir": "v", "windowsLauncherExe": "V.exe", "linuxLauncherFile": "v",
              "linuxDesktopId": "v", "wmClass": "V", "windowsShortcut": "V" }, "pitch": ["p"], "copy": { "motionFull": "m", "farewell": "f" },
              "palette": { "accent": "#FF8C26" }, "motif": "embers", "slides": [ { "file": "a.png", "place": "p", "line": "l", "sun": 0.4 } ],
              "future": "ignored" }
            """;
        Assert.Equal("V", BrandInfo.Parse(Encoding.UTF8.GetBytes(good)).Install.WmClass);
        // Each replacement breaks a single rule: an upper-case slug, an http home page, an unknown
        // palette key, a wmClass with a dash, a sun of 1.4 and schema 2. The error message must
        // name the field by its path.
        foreach (var (from, to, field) in new[]
        {
            ("\"slug\": \"valvalix\"", "\"slug\": \"Valvalix\"", "'slug'"),
            ("\"homePage\": \"https", "\"homePage\": \"http", "'homePage'"),
            ("\"accent\": \"#FF8C26\"", "\"glow\": \"#FF8C26\"", "'palette.glow'"),
            ("\"wmClass\": \"V\"", "\"wmClass\": \"V-1\"", "'install.wmClass'"),
            ("\"sun\": 0.4", "\"sun\": 1.4", "'slides[0].sun'"),
            ("\"schema\": 1", "\"schema\": 2", "'schema'"),
        })
            Assert.Contains(field, Assert.Throws<InvalidDataException>(() => BrandInfo.Parse(Encoding.UTF8.GetBytes(good.Replace(from, to)))).Message);
    }

    [Fact]
    public void LaunchArgsSplitOnSpacesAndKeepQuotedSpaces()
    {
        // Runs of spaces separate arguments, quotes group words and are dropped, an empty quoted
        // pair gives one empty argument, and null gives none.
        Assert.Equal(["-w", "two words", "x"], CommandLine.Split("  -w \"two words\"   x "));
        Assert.Equal([""], CommandLine.Split("\"\""));
        Assert.Empty(CommandLine.Split(null));
    }

    [Fact]
    public void ADamagedStateFileLoadsAsNothing()
    {
        var file = Path.Combine(Directory.CreateTempSubdirectory("valvalix-state-").FullName, "installed.json");
        File.WriteAllText(file, "{ not json");
        // Broken JSON must load as null for the installed record and as default settings (channel
        // live) instead of throwing.
        Assert.Null(StateFiles.LoadInstalled(file, null));
        File.WriteAllText(file, "[");
        Assert.Equal("live", StateFiles.LoadSettings(file, null).Channel);
    }
}
