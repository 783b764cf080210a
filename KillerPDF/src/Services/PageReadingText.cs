namespace KillerPDF.Services;

/// <summary>
/// One page's text in reading order, with the map between its offsets and the page's carets (one
/// per drawn glyph, in the order the page geometry numbers them). Separators the reading text adds
/// between words and lines belong to no caret, and reading order need not follow caret order.
/// </summary>
internal sealed class PageReadingText
{
    private readonly (int Start, int Length)[] _carets;

    /// <param name="carets">For each caret, the span of text it reads as.</param>
    internal PageReadingText(string text, IReadOnlyList<(int Start, int Length)> carets)
    {
        Text = text;
        _carets = [.. carets];
    }

    internal string Text { get; }
    internal int CaretCount => _carets.Length;

    /// <summary>
    /// The caret reading at the offset; for a separator, the first caret after it; at or past the
    /// end of the text, CaretCount.
    /// </summary>
    internal int CaretAt(int offset)
    {
        int next = CaretCount, nextStart = int.MaxValue;
        for (int caret = 0; caret < _carets.Length; caret++)
        {
            var (start, length) = _carets[caret];
            if (offset >= start && offset < start + length) return caret;
            if (start >= offset && start < nextStart) (next, nextStart) = (caret, start);
        }
        return next;
    }

    /// <summary>Where the caret's text starts; CaretCount and beyond mean the end of the text.</summary>
    internal int OffsetOf(int caret) =>
        caret >= CaretCount ? Text.Length : _carets[Math.Max(0, caret)].Start;

    /// <summary>
    /// The text the carets from startCaret up to endCaret cover, as one offset range. No carets
    /// give the empty range at startCaret.
    /// </summary>
    internal (int Start, int End) SelectionOffsets(int startCaret, int endCaret)
    {
        int start = int.MaxValue, end = int.MinValue;
        for (int caret = Math.Max(0, startCaret); caret < Math.Min(endCaret, CaretCount); caret++)
        {
            start = Math.Min(start, _carets[caret].Start);
            end = Math.Max(end, _carets[caret].Start + _carets[caret].Length);
        }
        return start > end ? (OffsetOf(startCaret), OffsetOf(startCaret)) : (start, end);
    }

    /// <summary>
    /// The caret intervals whose text lies in the offset range, in caret order, each one run of
    /// adjacent carets (end exclusive).
    /// </summary>
    internal IReadOnlyList<(int Start, int End)> Segments(int startOffset, int endOffset)
    {
        var segments = new List<(int Start, int End)>();
        for (int caret = 0; caret < _carets.Length; caret++)
        {
            var (start, length) = _carets[caret];
            // A caret counts when its text overlaps the range; an empty glyph counts when it sits
            // inside it.
            bool inside = length > 0 ? start < endOffset && start + length > startOffset
                : start >= startOffset && start < endOffset;
            if (!inside) continue;
            if (segments.Count > 0 && segments[^1].End == caret) segments[^1] = (segments[^1].Start, caret + 1);
            else segments.Add((caret, caret + 1));
        }
        return segments;
    }
}
