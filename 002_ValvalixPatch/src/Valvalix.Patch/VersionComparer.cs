/*
 * Compares dot-separated versions part by part and returns the first difference; zero means every
 * part matched.
 */
namespace Valvalix.Patch;

/// <summary>Orders X.Y.Z versions; numeric parts compare as numbers.</summary>
public sealed class VersionComparer : IComparer<string>
{
	public static readonly VersionComparer Instance = new();

	public int Compare(string x, string y)
	{
		var a = (x ?? "").Split('.');
		var b = (y ?? "").Split('.');
		for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
		{
			string sa = i < a.Length ? a[i] : "";
			string sb = i < b.Length ? b[i] : "";
			// Numeric parts compare as numbers, so 1.10 sorts after 1.9; otherwise parts compare
			// ordinally, and a missing part counts as empty, so 1.0 sorts after 1.
			int cmp = long.TryParse(sa, out long na) && long.TryParse(sb, out long nb)
				? na.CompareTo(nb)
				: string.CompareOrdinal(sa, sb);
			if (cmp != 0) return cmp;
		}
		return 0;
	}
}
