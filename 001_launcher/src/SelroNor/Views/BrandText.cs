/*
 * Builds the window's brand-dependent words from Brand.Current. Each property is
 * expression-bodied, so Brand.Current is read again on every access and nothing is cached.
 */
using Valvalix.Patch;

namespace SelroNor.Views;

/// <summary>The window's words that carry the brand, read from <see cref="Brand.Current"/>.</summary>
public static class BrandText
{
    private static BrandInfo B => Brand.Current;

    public static string UninstallTitle => "UNINSTALL " + B.Name.ToUpperInvariant() + "?";
    public static string Farewell => B.Copy.Farewell;
    public static string KeepGame => "Keep " + B.Name;
    public static string RemoveGameTip => "Removes " + B.Name + ", the launcher and its shortcuts. Your saves stay.";
    public static string GameFolderAbout =>
        "Where " + B.Name + "'s files live. Move… takes them to another folder or drive and checks every file once they are there.";
    /// <summary>
    /// Two choices are separated by "|", and each choice's label is separated from its text by
    /// "::". The first choice's text comes from the brand; the second is fixed.
    /// </summary>
    public static string MotionValues => "Full::" + B.Copy.MotionFull + "|Reduced::Everything holds still but what you're waiting on.";
    public static string SettingsCrumbPrefix => B.Name.ToUpperInvariant() + "  ›  ";
    public static string UninstallRowTitle => "Uninstall " + B.Name;
    public static string UninstallRowAbout =>
        "Removes " + B.Name + ", this launcher and its shortcuts from this computer. It asks before anything is removed.";

    /// <summary>What the game needs to run, when the brand says.</summary>
    public static string Needs => B.Copy.Needs ?? "";
    /// <summary>
    /// False when the brand gives no Needs text (null is turned into "" above) or gives an empty
    /// one.
    /// </summary>
    public static bool HasNeeds => Needs.Length > 0;

    /// <summary>
    /// An ordinal, case-sensitive match: only the exact motif "embers" turns them on.
    /// </summary>
    public static bool UseEmbers => B.Motif == "embers";
    public static string Name => B.Name;
    public static string NameUpper => B.Name.ToUpperInvariant();
    public static string Tagline => B.Tagline;
}
