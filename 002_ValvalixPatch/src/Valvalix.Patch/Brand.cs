/*
 * Turns a brand description stored as a JSON resource inside an assembly into a checked BrandInfo
 * record. Brand.LoadFromAssembly reads the resource into a byte array and hands it to
 * BrandInfo.Parse. Parse deserializes it through the source-generated BrandJsonContext, which maps
 * camelCase JSON names onto the records' parameters, and then runs Validate. Every failure along
 * this path, whether a missing resource, malformed JSON or a rule violation, surfaces as
 * InvalidDataException with a message naming the resource or field. Brand.Current is filled from
 * the default resource when Brand is first used.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Valvalix.Patch;

/// <summary>
/// The one brand truth, parsed from `brand.json` (schema v1). Fields unknown to
/// this build are ignored. The server section is optional.
/// </summary>
public sealed record BrandInfo(
    int Schema,
    string Slug,
    string Name,
    string Tagline,
    string HomePage,
    IReadOnlyList<string> StoreUrls,
    IReadOnlyList<string> CatalogUrls,
    BrandInstall Install,
    BrandServer? Server,
    IReadOnlyList<string> Pitch,
    BrandCopy Copy,
    IReadOnlyDictionary<string, string> Palette,
    string Motif,
    IReadOnlyList<BrandSlide> Slides)
{
    /// <summary>
    /// Validate accepts only this value, so a file declaring schema 2 is rejected rather than read
    /// with guessed meanings.
    /// </summary>
    public const int CurrentSchema = 1;

    /// <summary>The keys a palette entry may name.</summary>
    private static readonly HashSet<string> PaletteKeys = new(StringComparer.Ordinal)
    {
        "accent", "gold",
        "go1", "go2", "goLine", "goText",
        "panel", "raised", "slot",
        "deep", "night",
        "bone", "text", "muted", "dim",
        "tipTitle", "ember",
    };

    /// <summary>Parses and validates an embedded brand.json byte slice.</summary>
    public static BrandInfo Parse(ReadOnlySpan<byte> json)
    {
        BrandInfo? info;
        // Only JsonException is rewrapped, so the message always begins by naming brand.json while
        // the parser's detail and the inner exception are kept.
        try { info = JsonSerializer.Deserialize(json, BrandJsonContext.Default.BrandInfo); }
        catch (JsonException ex)
        {
            throw new InvalidDataException("brand.json is not valid JSON: " + ex.Message, ex);
        }
        // A document that is just the JSON literal null deserializes to null instead of throwing,
        // so it is reported here.
        if (info is null) throw new InvalidDataException("brand.json is empty.");
        // The deserializer enforces no lengths, ranges or presence. A property left out of the
        // JSON gets its parameter's default, such as null or 0, and the checks below reject those
        // defaults.
        info.Validate();
        return info;
    }

    /// <summary>
    /// Validates brand.json (schema v1). Throws InvalidDataException with a
    /// field-naming message on violation.
    /// </summary>
    public void Validate()
    {
        // Checks run in a fixed order and stop at the first violation, so each load reports one
        // problem.
        if (Schema != CurrentSchema)
            throw new InvalidDataException($"brand.json field 'schema' must be {CurrentSchema}, not {Schema}.");
        if (!IsValidSlug(Slug)) throw new InvalidDataException($"brand.json field 'slug' is invalid: '{Slug}'.");
        // Length counts UTF-16 code units, and a name made only of whitespace is rejected.
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 40) throw new InvalidDataException("brand.json field 'name' must be 1-40 characters.");
        if (string.IsNullOrWhiteSpace(Tagline) || Tagline.Length > 80) throw new InvalidDataException("brand.json field 'tagline' must be 1-80 characters.");
        if (!IsAbsoluteHttps(HomePage)) throw new InvalidDataException($"brand.json field 'homePage' must be an absolute https URL: '{HomePage}'.");
        // Store URLs may be http or https, unlike homePage and catalog URLs. Each must end in '/',
        // so a URL whose path lacks the trailing slash fails.
        if (StoreUrls is null || StoreUrls.Count is < 1 or > 4) throw new InvalidDataException("brand.json field 'storeUrls' must have 1-4 entries.");
        foreach (string u in StoreUrls)
            if (!IsAbsoluteHttpOrHttps(u) || !u.EndsWith('/')) throw new InvalidDataException($"brand.json field 'storeUrls' entry must be an http(s) URL ending in '/': '{u}'.");
        // Catalog URLs may be an empty list, but an absent property arrives as null and fails.
        if (CatalogUrls is null || CatalogUrls.Count > 4) throw new InvalidDataException("brand.json field 'catalogUrls' must have 0-4 entries.");
        foreach (string u in CatalogUrls)
            if (!IsAbsoluteHttps(u)) throw new InvalidDataException($"brand.json field 'catalogUrls' entry must be an absolute https URL: '{u}'.");

        // Install is checked for null before its members are read. The helper checks below also
        // treat a null member as invalid.
        if (Install is null) throw new InvalidDataException("brand.json field 'install' is required.");
        if (!IsLettersDigitsSpaces(Install.WindowsDir)) throw new InvalidDataException($"brand.json field 'install.windowsDir' is invalid: '{Install.WindowsDir}'.");
        if (!IsLettersDigitsSpaces(Install.WindowsShortcut)) throw new InvalidDataException($"brand.json field 'install.windowsShortcut' is invalid: '{Install.WindowsShortcut}'.");
        // The launcher must be a bare file name: path separators, a drive colon and other
        // characters Windows forbids in names are rejected. The suffix check ignores case, so
        // "Play.EXE" passes.
        if (string.IsNullOrWhiteSpace(Install.WindowsLauncherExe)
            || !Install.WindowsLauncherExe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
            || Install.WindowsLauncherExe.IndexOfAny(['/', '\\', ':', '*', '?', '"', '<', '>', '|']) >= 0)
            throw new InvalidDataException($"brand.json field 'install.windowsLauncherExe' must be a filename ending in '.exe': '{Install.WindowsLauncherExe}'.");
        // Linux names reuse the slug grammar, so they must be lowercase and begin with a letter.
        if (!IsValidSlug(Install.LinuxDir)) throw new InvalidDataException($"brand.json field 'install.linuxDir' is invalid: '{Install.LinuxDir}'.");
        if (!IsValidSlug(Install.LinuxLauncherFile)) throw new InvalidDataException($"brand.json field 'install.linuxLauncherFile' is invalid: '{Install.LinuxLauncherFile}'.");
        if (!IsValidSlug(Install.LinuxDesktopId)) throw new InvalidDataException($"brand.json field 'install.linuxDesktopId' is invalid: '{Install.LinuxDesktopId}'.");
        // No spaces, hyphens or underscores are allowed, and an empty value fails.
        if (string.IsNullOrEmpty(Install.WmClass) || !Install.WmClass.All(char.IsAsciiLetterOrDigit)) throw new InvalidDataException($"brand.json field 'install.wmClass' must be ASCII letters and digits: '{Install.WmClass}'.");

        // The server section is optional and is checked only when present.
        if (Server is not null)
        {
            if (string.IsNullOrWhiteSpace(Server.Name) || Server.Name.Length > 30) throw new InvalidDataException("brand.json field 'server.name' must be 1-30 characters.");
            if (string.IsNullOrWhiteSpace(Server.Host)) throw new InvalidDataException("brand.json field 'server.host' is required.");
            // A port of 0, which is also the value when the property is absent, is rejected.
            if (Server.Port is < 1 or > 65535) throw new InvalidDataException($"brand.json field 'server.port' must be 1-65535: {Server.Port}.");
            if (string.IsNullOrWhiteSpace(Server.ConnectionKey)) throw new InvalidDataException("brand.json field 'server.connectionKey' is required.");
        }

        if (Pitch is null || Pitch.Count is < 1 or > 4) throw new InvalidDataException("brand.json field 'pitch' must have 1-4 lines.");
        for (int i = 0; i < Pitch.Count; i++)
            if (string.IsNullOrWhiteSpace(Pitch[i]) || Pitch[i].Length > 70) throw new InvalidDataException($"brand.json field 'pitch[{i}]' must be 1-70 characters.");

        // Needs is optional and is not checked.
        if (Copy is null || string.IsNullOrWhiteSpace(Copy.MotionFull) || string.IsNullOrWhiteSpace(Copy.Farewell))
            throw new InvalidDataException("brand.json field 'copy' requires non-empty 'motionFull' and 'farewell'.");

        // An empty palette object is allowed, so a brand may leave every colour unset.
        if (Palette is null) throw new InvalidDataException("brand.json field 'palette' is required (may be empty).");
        foreach ((string k, string v) in Palette)
        {
            // Keys match case-sensitively against PaletteKeys, so "Accent" is rejected while
            // "accent" passes.
            if (!PaletteKeys.Contains(k)) throw new InvalidDataException($"brand.json field 'palette.{k}' is not a known palette key.");
            // Either hex case is accepted: "#1a2B3c" passes, and "#abc" fails on length.
            if (!IsHexRgb(v)) throw new InvalidDataException($"brand.json field 'palette.{k}' must be #RRGGBB: '{v}'.");
        }
        // The match is exact and case-sensitive, and a null motif fails too.
        if (Motif is not ("embers" or "none")) throw new InvalidDataException($"brand.json field 'motif' must be \"embers\" or \"none\": '{Motif}'.");

        if (Slides is null || Slides.Count is < 1 or > 12) throw new InvalidDataException("brand.json field 'slides' must have 1-12 entries.");
        for (int i = 0; i < Slides.Count; i++)
        {
            BrandSlide s = Slides[i];
            if (string.IsNullOrWhiteSpace(s.File)) throw new InvalidDataException($"brand.json field 'slides[{i}].file' is required.");
            if (string.IsNullOrWhiteSpace(s.Place) || s.Place.Length > 60) throw new InvalidDataException($"brand.json field 'slides[{i}].place' must be 1-60 characters.");
            if (string.IsNullOrWhiteSpace(s.Line) || s.Line.Length > 60) throw new InvalidDataException($"brand.json field 'slides[{i}].line' must be 1-60 characters.");
            // NaN is tested on its own because it fails both the < 0 and > 1 comparisons, so the
            // range pattern alone would let it through.
            if (double.IsNaN(s.Sun) || s.Sun is < 0 or > 1) throw new InvalidDataException($"brand.json field 'slides[{i}].sun' must be 0-1: {s.Sun}.");
        }
    }

    // -----------------------------------------------------------------
    // Path-token grammar: [a-z][a-z0-9-]*; overall length 1..32.
    // -----------------------------------------------------------------
    public static bool IsValidSlug(string? slug)
    {
        // For example "a-1" and "a-" pass, "-a" and "1a" fail on the first character, and a
        // 33-character slug fails on length.
        if (string.IsNullOrEmpty(slug) || slug.Length > 32) return false;
        if (slug[0] is < 'a' or > 'z') return false;
        return slug.All(ch => ch is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');
    }
    /// <summary>
    /// The Trim comparison rejects leading and trailing spaces, so " My Game" fails. Inner runs of
    /// spaces such as "My  Game" still pass.
    /// </summary>
    private static bool IsLettersDigitsSpaces(string? s) =>
        !string.IsNullOrWhiteSpace(s) && s.Trim() == s && s.All(ch => char.IsAsciiLetterOrDigit(ch) || ch == ' ');
    private static bool IsAbsoluteHttps(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? u) && u.Scheme == Uri.UriSchemeHttps;
    private static bool IsAbsoluteHttpOrHttps(string? url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);
    /// <summary>
    /// IndexOfAnyExcept returns -1 when every character after '#' is a hex digit, which is what the
    /// &lt; 0 test checks.
    /// </summary>
    private static bool IsHexRgb(string? s) =>
        s is { Length: 7 } && s[0] == '#' && s.AsSpan(1).IndexOfAnyExcept("0123456789abcdefABCDEF") < 0;
}

public static class Brand
{
    /// <summary>
    /// The default description is looked up under this manifest resource name in the assembly that
    /// contains Brand itself.
    /// </summary>
    public static BrandInfo LoadDefault() =>
        LoadFromAssembly(typeof(Brand).Assembly, "brand/default.json");

    public static BrandInfo LoadFromAssembly(System.Reflection.Assembly asm, string resourceName)
    {
        // A missing resource is reported with both the resource name and the assembly name,
        // instead of a null stream failing later.
        using var s = asm.GetManifestResourceStream(resourceName)
            ?? throw new InvalidDataException($"Missing embedded brand resource '{resourceName}' in {asm.GetName().Name}.");
        using var ms = new MemoryStream();
        // The stream is copied in full to memory because Parse works on a byte span rather than a
        // stream.
        s.CopyTo(ms);
        return BrandInfo.Parse(ms.ToArray());
    }

    /// <summary>
    /// Because this is a static initializer, an invalid default resource throws when Brand is first
    /// used. The setter accepts any BrandInfo without calling Validate, so only Parse and the Load
    /// methods guarantee a checked value.
    /// </summary>
    public static BrandInfo Current { get; set; } = LoadDefault();
}

/// <summary>Where the game and the launcher live on each system, and the names the desktop knows them by.</summary>
public sealed record BrandInstall(
    string WindowsDir,
    string LinuxDir,
    string WindowsLauncherExe,
    string LinuxLauncherFile,
    string LinuxDesktopId,
    string WmClass,
    string WindowsShortcut);

/// <summary>The game server the launcher shows the status of.</summary>
public sealed record BrandServer(string Name, string Host, int Port, string ConnectionKey);

/// <summary>The brand's own words for a few places in the window.</summary>
public sealed record BrandCopy(string MotionFull, string Farewell, string? Needs = null);

/// <summary>One backdrop picture, with the place it shows and how bright its sky is.</summary>
public sealed record BrandSlide(string File, string Place, string Line, double Sun);

[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(BrandInfo))]
public sealed partial class BrandJsonContext : JsonSerializerContext;
