namespace Valvalix.Patch;

/// <summary>The names a release is filed under on the store.</summary>
public static class ReleaseTargets
{
    /// <summary>A build's target: its product and platform, e.g. <c>game-linux</c>.</summary>
    public static string Name(Product product, Platform platform) =>
        $"{product.ToString().ToLowerInvariant()}-{platform.ToString().ToLowerInvariant()}";

    /// <summary>A channel is a path token on the store: the same grammar as a brand slug.</summary>
    public static bool IsValidChannel(string? channel) => BrandInfo.IsValidSlug(channel);
}
