using System.Text;

namespace Valvalix.Patch;

/// <summary>Splits the launch arguments a player typed into single arguments: spaces separate, double quotes keep spaces in.</summary>
public static class CommandLine
{
    public static IReadOnlyList<string> Split(string? line)
    {
        var args = new List<string>();
        if (string.IsNullOrWhiteSpace(line)) return args;
        var current = new StringBuilder();
        bool quoted = false, any = false;
        foreach (var ch in line)
        {
            if (ch == '"') { quoted = !quoted; any = true; }
            else if (char.IsWhiteSpace(ch) && !quoted)
            {
                if (any) args.Add(current.ToString());
                current.Clear();
                any = false;
            }
            else { current.Append(ch); any = true; }
        }
        if (any) args.Add(current.ToString());
        return args;
    }
}
