namespace Valvalix.Patch;

/// <summary>Where the launcher finds its releases and whose signatures it trusts: the brand's addresses unless the environment names others.</summary>
public static class ReleaseConfig
{
    /// <summary>The release store's addresses, ';'-separated, in place of the brand's.</summary>
    public const string CdnVariable = "VALVALIX_CDN";

    /// <summary>The catalog's addresses, ';'-separated, in place of the brand's.</summary>
    public const string CatalogVariable = "VALVALIX_CATALOG";

    /// <summary>The brand's game server; null when the game has none.</summary>
    public static ServerEndpoint DefaultServer => Brand.Current.Server is { } s ? new ServerEndpoint(s.Host, s.Port) : null!;

    public static IReadOnlyList<string> ResolveBaseUrls() => FromEnvironment(CdnVariable) ?? Brand.Current.StoreUrls;

    public static IReadOnlyList<string> ResolveCatalogUrls() => FromEnvironment(CatalogVariable) ?? Brand.Current.CatalogUrls;

    static IReadOnlyList<string>? FromEnvironment(string name) =>
        Environment.GetEnvironmentVariable(name)?.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is { Length: > 0 } urls
            ? urls : null;

    /// <summary>
    /// The release keys built into the launcher: key id → public key (base64 SubjectPublicKeyInfo, ECDSA P-256).
    /// "dev-1" is the development key; the stand-in store in stubs/ signs with its private half. No setting adds keys.
    /// </summary>
    public static IReadOnlyDictionary<string, string> EngineTrustedKeys() => new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["dev-1"] = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE6sAYSaIO5amVo0hSuDFmTF6mxsWR4DrLNtAJISvOi7pmpBKBMdkHzIkcd0KAP/ZFBguO+vdaSiFmvVycqzvyPA==",
    };
}
