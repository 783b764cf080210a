namespace KillerPDF.Services;

/// <summary>
/// The pages a conversion left incomplete, as a conversion report names them.
/// </summary>
internal static class IncompletePageLog
{
    /// <summary>
    /// Zero-based page indexes as one-based page numbers, the way the search names the pages it
    /// skipped: the first ten, then "..." for the rest, so a long book does not flood the report.
    /// </summary>
    internal static string Describe(int[] pages)
    {
        const int shown = 10;
        string list = string.Join(", ", pages.Take(shown).Select(
            page => (page + 1).ToString(System.Globalization.CultureInfo.InvariantCulture)));
        return pages.Length <= shown ? list : list + ", ...";
    }
}
