namespace KillerPDF.Services;

/// <summary>Rules the burn and the stamp preview share.</summary>
internal static partial class PdfBurn
{
    /// <summary>
    /// The zero-based pages a stamp range covers, in order: every page for an empty range,
    /// otherwise the 1-based pages and spans it lists ("1-3, 8"; "5-" runs to the end). Pages past
    /// the document are left out, and a range that does not read covers nothing.
    /// </summary>
    internal static IEnumerable<int> StampPageRange(string? range, int pageCount)
    {
        if (string.IsNullOrWhiteSpace(range))
            return Enumerable.Range(0, pageCount);
        var pages = new SortedSet<int>();
        foreach (string part in range.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            string[] ends = part.Split('-', StringSplitOptions.TrimEntries);
            if (ends.Length > 2 || !int.TryParse(ends[0], out int first))
                return [];
            int? last = ends.Length == 1 ? first : ends[1].Length == 0 ? pageCount : int.TryParse(ends[1], out int end) ? end : null;
            if (last is null)
                return [];
            for (int page = Math.Max(first, 1); page <= Math.Min(last.Value, pageCount); page++)
                pages.Add(page - 1);
        }
        return pages;
    }
}
