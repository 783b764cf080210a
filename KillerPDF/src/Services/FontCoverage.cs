using System.Collections.Concurrent;
using System.Globalization;
using System.Text;

namespace KillerPDF.Services;

/// <summary>
/// Which installed family can draw a piece of text: the family asked for when it covers every
/// character, else the first that does from the interface's fallback stack for the current
/// language, else any installed family that does. A family's coverage is its regular face's cmap,
/// read once.
/// </summary>
internal static class FontCoverage
{
    private static readonly ConcurrentDictionary<string, CmapCoverage?> Coverage = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The family asked for also when nothing installed covers the text.</summary>
    internal static string PickFamily(string family, string text)
    {
        // Spaces and control characters are drawn by no glyph, so they decide nothing.
        int[] needed = [.. text.EnumerateRunes().Where(rune => !Rune.IsControl(rune) && !Rune.IsWhiteSpace(rune)).Select(rune => rune.Value).Distinct()];
        if (needed.Length == 0 || Covers(family, needed))
            return family;
        var stack = UiFontStack.Fallbacks(CultureInfo.CurrentUICulture.Name).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return stack.Concat(InstalledFontCatalog.Families).FirstOrDefault(candidate => Covers(candidate, needed)) ?? family;
    }

    private static bool Covers(string family, int[] codePoints) =>
        Coverage.GetOrAdd(family, name => InstalledFontCatalog.FaceBytes(name, false, false) is { } bytes ? CmapCoverage.Parse(bytes) : null)
            is { } coverage && codePoints.All(coverage.Covers);
}
