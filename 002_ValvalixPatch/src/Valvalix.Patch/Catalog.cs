using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Valvalix.Patch;

// An illustration on a library card: where it lives and its hash.
public sealed record CatalogCard(string Path, string Sha256);

// One row of the catalog.
public sealed record CatalogGame(
    string Slug,
    string Name,
    string Tagline,
    string Page,
    string Accent,
    int Order,
    string Channel,
    IReadOnlyList<string> StoreUrls,
    BrandInstall Install,
    CatalogCard Card);

// The whole catalog document.
public sealed record Catalog(int Schema, DateTimeOffset Published, IReadOnlyList<CatalogGame> Games);

// A catalog entry together with what the launcher knows about it locally.
public sealed record OtherGame(CatalogGame Entry, bool Installed, string? CardFile);
