namespace KillerPDF.Services;

/// <summary>
/// The page totals of the sources the insert-pages picker offers, each unknown until the viewer
/// has read its file. A total is filled in once and then stays.
/// </summary>
internal sealed class InsertPagesCounts(IEnumerable<int?> counts)
{
    private readonly int?[] _counts = [.. counts];

    internal int? this[int sourceIndex] => _counts[sourceIndex];

    /// <summary>
    /// False, and nothing changes, for an index past the sources, a negative count, or a source
    /// whose total is already known.
    /// </summary>
    internal bool TryFill(int sourceIndex, int count)
    {
        if (sourceIndex < 0 || sourceIndex >= _counts.Length || count < 0 || _counts[sourceIndex] is not null)
            return false;
        _counts[sourceIndex] = count;
        return true;
    }
}

/// <summary>
/// Where inserted pages go and which pages of a source they are, from the one-based numbers the
/// picker shows.
/// </summary>
internal static class InsertPagesPlan
{
    /// <summary>
    /// The zero-based index the first inserted page takes: before page 3 is index 2, after it
    /// index 3. Null when the page is not in the document.
    /// </summary>
    internal static int? Position(int page, bool before, int pageCount) =>
        page < 1 || page > pageCount ? null : before ? page - 1 : page;

    /// <summary>
    /// The one-based range, or null when it starts before page 1, runs backwards, or ends past the
    /// source's total. An unknown total only bounds the start.
    /// </summary>
    internal static (int First, int Last)? Span(int first, int last, int? pageCount) =>
        first < 1 || last < first || last > pageCount ? null : (first, last);
}
