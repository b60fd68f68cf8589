using System.Collections.Generic;

namespace SelroNor.ViewModels;

/// <summary>
/// The shell's hook copy — thin shim onto <see cref="Valvalix.Patch.Brand"/>,
/// which holds the game's pitch.
/// </summary>
public static class GamePitch
{
    /// <summary>The pitch lines of the current brand.</summary>
    public static IReadOnlyList<string> Lines => Valvalix.Patch.Brand.Current.Pitch;
}
