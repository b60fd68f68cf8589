using System.Globalization;
using Valvalix.Patch;

namespace SelroNor.ViewModels;

/// <summary>
/// One line of the notes list: a release's head, one of its bullets, the gap between two releases, or the foot that
/// closes a run of new ones. Rows of a release newer than the installed one are claimed.
/// </summary>
public sealed class NoteRow
{
    /// <summary>
    /// Rows are made only through the four factories below, so each row has exactly one kind flag
    /// set.
    /// </summary>
    private NoteRow() { }

    public bool ShowSeparator { get; private init; }
    public bool IsHeader { get; private init; }
    public bool IsBullet { get; private init; }
    public bool IsSpacer { get; private init; }
    public bool IsClaimed { get; private init; }
    public string Tag { get; private init; } = "";
    public string Stamp { get; private init; } = "";
    public string Title { get; private init; } = "";
    public string Text { get; private init; } = "";

    /// <summary>A head or a gap is never the last row shown: it goes with what follows it.</summary>
    public bool KeepWithNext => IsHeader || ShowSeparator;

    public static NoteRow Bullet(string text, bool isNew) => new() { IsBullet = true, Text = text, IsClaimed = isNew };

    /// <summary>
    /// The tag reads "NEW · v" plus the version for a release newer than the installed one, else
    /// "v" plus the version. The stamp uses the invariant culture, so the month name is the same in
    /// every locale.
    /// </summary>
    public static NoteRow Head(ReleaseNote note, bool isNew) => new()
    {
        IsHeader = true,
        IsClaimed = isNew,
        Tag = isNew ? "NEW · v" + note.Version : "v" + note.Version,
        Stamp = note.Date.ToString("d MMM yyyy", CultureInfo.InvariantCulture),
        Title = note.Title,
    };

    public static NoteRow Gap() => new() { ShowSeparator = true };

    /// <summary>
    /// The foot is always claimed, so the closing spacer takes the styling of the new rows above
    /// it.
    /// </summary>
    public static NoteRow Foot() => new() { IsSpacer = true, IsClaimed = true };
}
