/*
 * Turns the command-line arguments into one immutable options record, reading them in order and
 * replacing the record with a `with` copy for each recognised flag. Unrecognised flags are
 * ignored, and a repeated flag's last value wins. A bad value never throws: it sets Error and
 * parsing continues, so the last bad value's message is the one that remains.
 */
using SelroNor.Demo;

namespace SelroNor;

/// <summary>
/// What the command line asked for. One kind of Parse for all of it — the screen reads what it needs.
/// </summary>
public sealed record LaunchOptions
{
    public bool Demo { get; init; }
    public DemoState? DemoState { get; init; }
    public string? ShotPath { get; init; }
    public string? ShotIntroDir { get; init; }
    public int Width { get; init; } = 1280;
    public int Height { get; init; } = 720;
    public double ShotAt { get; init; } = 2.0;
    public string[] ShotKeys { get; init; } = [];
    public Avalonia.Point? ShotMouse { get; init; }
    public string? ShotTip { get; init; }
    public bool ReduceMotion { get; init; }
    public bool Updated { get; init; }
    public bool Uninstall { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Either shot output path alone is enough to count as a shot run.
    /// </summary>
    public bool IsShot => ShotPath is not null || ShotIntroDir is not null;

    public static LaunchOptions Parse(IEnumerable<string> args)
    {
        var options = new LaunchOptions();
        foreach (var raw in args)
        {
            // Values come as '--flag=value'; a bare flag gets an empty value.
            var arg = raw;
            var value = "";
            var equals = raw.IndexOf('=');
            // Only an '=' after the first character splits the argument, so "--size=800x600" gives
            // arg "--size" and value "800x600". A leading '=' leaves the whole string as the arg,
            // which matches no case.
            if (equals > 0)
            {
                arg = raw[..equals];
                value = raw[(equals + 1)..];
            }

            switch (arg)
            {
                case "--demo":
                    options = options with { Demo = true };
                    break;
                case "--demo-state":
                    // Case is ignored, so "Idle" and "idle" parse alike. On success Demo is set
                    // too, so --demo-state needs no separate --demo.
                    if (Enum.TryParse(value, ignoreCase: true, out DemoState state))
                        options = options with { Demo = true, DemoState = state };
                    else
                        options = options with {
                            Error = $"Unknown demo state '{value}'. One of: {string.Join(", ", Enum.GetNames<DemoState>().Skip(1))}."
                        };
                    break;
                case "--shot": options = options with { ShotPath = value }; break;
                case "--shot-intro": options = options with { ShotIntroDir = value }; break;
                case "--shot-at":
                    // The invariant culture makes "2.5" read as two and a half seconds whatever
                    // the machine's locale.
                    options = double.TryParse(value, System.Globalization.CultureInfo.InvariantCulture, out var at)
                        ? options with { ShotAt = at }
                        : options with { Error = $"--shot-at wants seconds, not '{value}'." };
                    break;
                case "--size":
                {
                    // Lowercasing first lets "800X600" work. Input like "800x600x2" splits into
                    // three parts and falls through to Error.
                    var parts = value.ToLowerInvariant().Split('x');
                    if (parts.Length == 2 && int.TryParse(parts[0], out var w) && int.TryParse(parts[1], out var h))
                        options = options with { Width = w, Height = h };
                    else
                        options = options with { Error = $"--size wants WxH, not '{value}'." };
                    break;
                }
                case "--shot-keys":
                    // Empty and blank entries are dropped, so "a, ,b" yields ["a", "b"].
                    options = options with { ShotKeys = value.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) };
                    break;
                case "--shot-mouse":
                {
                    var xy = value.Split(',');
                    // Exactly two parts are required: "10,20" becomes the point (10, 20), while
                    // "10" or "10,20,30" sets Error.
                    if (xy.Length == 2 &&
                        double.TryParse(xy[0], System.Globalization.CultureInfo.InvariantCulture, out var mx) &&
                        double.TryParse(xy[1], System.Globalization.CultureInfo.InvariantCulture, out var my))
                        options = options with { ShotMouse = new Avalonia.Point(mx, my) };
                    else
                        options = options with { Error = $"--shot-mouse wants X,Y, not '{value}'." };
                    break;
                }
                case "--shot-tip": options = options with { ShotTip = value }; break;
                case "--reduce-motion": options = options with { ReduceMotion = true }; break;
                case "--updated": options = options with { Updated = true }; break;
                case "--uninstall": options = options with { Uninstall = true }; break;
            }
        }
        return options;
    }
}
