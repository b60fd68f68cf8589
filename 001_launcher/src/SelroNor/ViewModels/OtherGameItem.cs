using System;
using System.IO;
using Avalonia.Media.Imaging;
using Valvalix.Patch;

namespace SelroNor.ViewModels;

/// <summary>One card of the other-games tab; choosing it hands the launcher over to that game.</summary>
public sealed class OtherGameItem
{
    /// <summary>
    /// The card art is loaded once, here. The item never reloads it.
    /// </summary>
    public OtherGameItem(OtherGame game, Action<OtherGameItem> choose)
    {
        Game = game;
        // The command hands this card back to the owner's callback, so one callback serves every
        // card.
        ChooseCommand = new RelayCommand(() => choose(this));
        // A card file that can't be read simply shows no art.
        try { CardBitmap = game.CardFile is { } file ? new Bitmap(file) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { CardBitmap = null; }
    }

    public OtherGame Game { get; }
    public string Name => Game.Entry.Name;
    public string Tagline => Game.Entry.Tagline;
    public bool Installed => Game.Installed;
    /// <summary>
    /// The button word: OPEN when the game's launcher is installed, else GET.
    /// </summary>
    public string Action => Installed ? "OPEN" : "GET";
    public Bitmap? CardBitmap { get; }
    public RelayCommand ChooseCommand { get; }
}
