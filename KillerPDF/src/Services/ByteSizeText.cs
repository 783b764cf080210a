using System.Globalization;
using System.Windows;

namespace KillerPDF.Services;

/// <summary>
/// Byte counts rendered as B, KB or MB (1 KB = 1024 bytes), with at most one
/// decimal place.
///
/// The unit sentences are string resources (Str_Unit_*), so each locale says
/// its own, and the English string is the fallback when none resolves.
///
/// Thread-safety: UI-thread only. Application.Current is UI state.
/// </summary>
internal static class ByteSizeText
{
    private const double Kilo = 1024d;
    private const double Mega = 1024d * 1024d;

    /// <summary>Auto-scaled: B under one KB, KB under one MB, else MB.</summary>
    internal static string Format(long bytes)
    {
        // Exactly 1,048,576 bytes goes to MB, so that size reads "1.0 MB", not "1024 KB".
        if (bytes >= Mega)
            return Megabytes(bytes / Mega);
        // KB rounds to whole numbers: 1536 bytes is 1.5 KB, which shows as "2 KB".
        if (bytes >= Kilo)
            return Unit("Str_Unit_KB", "{0} KB",
                (bytes / Kilo).ToString("0", CultureInfo.CurrentCulture));
        return Unit("Str_Unit_Bytes", "{0} B",
            bytes.ToString(CultureInfo.CurrentCulture));
    }

    /// <summary>Exact KB from a byte count, for sizes already tallied as bytes.</summary>
    internal static string Kilobytes(long bytes) =>
        Unit("Str_Unit_KB", "{0} KB",
             (bytes / Kilo).ToString("N0", CultureInfo.CurrentCulture));

    /// <summary>MB from a megabyte value that already exists (MemoryMB and such).</summary>
    internal static string Megabytes(double megabytes) =>
        Unit("Str_Unit_MB", "{0} MB",
             megabytes.ToString("0.0", CultureInfo.CurrentCulture));

    /// <summary>
    /// Both values share one unit: 12.3 and 40 give "12.3 / 40.0 MB".
    /// </summary>
    internal static string MegabytesOf(double done, double total) =>
        Unit("Str_Unit_MB", "{0} MB",
             done.ToString("0.0", CultureInfo.CurrentCulture) + " / " +
             total.ToString("0.0", CultureInfo.CurrentCulture));

    /// <summary>
    /// One unit sentence, localised. The number is rendered per the current
    /// culture first, then dropped into the locale's pattern.
    ///
    /// Falls back to English on a locale whose pattern is not a composite
    /// format (a misplaced brace, say) rather than throwing in the render path.
    /// </summary>
    private static string Unit(string key, string english, string number)
    {
        // Without an Application, or when the key is missing or is not a string, the English
        // pattern is used.
        var pattern = Application.Current?.TryFindResource(key) as string ?? english;
        try   { return string.Format(CultureInfo.CurrentCulture, pattern, number); }
        catch (FormatException)
        {
            // The English patterns are valid composite formats, so this second Format call cannot
            // fail on the pattern.
            return string.Format(CultureInfo.InvariantCulture, english, number);
        }
    }
}
