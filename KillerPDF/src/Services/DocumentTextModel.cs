namespace KillerPDF.Services;

/// <summary>A document-wide caret position: a page and a character offset within its extracted text.</summary>
internal readonly record struct TextPosition(int Page, int Offset) : IComparable<TextPosition>
{
    /// <summary>
    /// Orders by page first, then by offset within the page, so (1, 0) sorts after (0, 500)
    /// whatever the page lengths.
    /// </summary>
    public int CompareTo(TextPosition other)
        => Page == other.Page ? Offset.CompareTo(other.Offset) : Page.CompareTo(other.Page);

    public static bool operator <(TextPosition a, TextPosition b) => a.CompareTo(b) < 0;
    public static bool operator >(TextPosition a, TextPosition b) => a.CompareTo(b) > 0;
    public static bool operator <=(TextPosition a, TextPosition b) => a.CompareTo(b) <= 0;
    public static bool operator >=(TextPosition a, TextPosition b) => a.CompareTo(b) >= 0;
}

/// <summary>
/// Document-wide reading text: every page's text extracted in document order, loaded on demand and cached.
/// Each page contributes its extracted text followed by a single newline except the last, so a range can
/// span any number of pages.
/// </summary>
internal sealed class DocumentTextModel
{
    private readonly Func<int, string> _pageText;
    private readonly string[] _pages;

    /// <summary>
    /// A negative page count gives an empty document rather than throwing; the callback is asked
    /// for each page at most once until the cache is invalidated.
    /// </summary>
    internal DocumentTextModel(int pageCount, Func<int, string> pageText)
    {
        _pageText = pageText;
        _pages = new string[Math.Max(0, pageCount)];
    }

    internal int PageCount => _pages.Length;
    internal TextPosition Start => new(0, 0);
    /// <summary>
    /// The end sits after the last page's final character. That page gets no trailing newline, so
    /// its length is the true end.
    /// </summary>
    internal TextPosition End => PageCount == 0 ? Start : new(PageCount - 1, Page(PageCount - 1).Length);

    /// <summary>Extracted text of one page, normalised and cached. Out-of-range pages are empty.</summary>
    internal string Page(int index)
    {
        if (index < 0 || index >= _pages.Length)
        {
            return string.Empty;
        }

        if (_pages[index] is { } cached)
        {
            return cached;
        }

        // Line breaks are reduced to "\n" and trailing ones dropped, so a page contributes exactly
        // one separator. For example, "ab\r\n\r\n" becomes "ab" and then "ab\n" when another page
        // follows.
        var text = (_pageText(index) ?? string.Empty).Replace("\r\n", "\n").TrimEnd('\n');
        if (index < _pages.Length - 1)
        {
            text += '\n';
        }

        // The cached text already holds the separator, so every offset and length elsewhere counts
        // it.
        return _pages[index] = text;
    }

    /// <summary>Drop the cache after the document's text changes, such as after editing it.</summary>
    internal void Invalidate() => Array.Clear(_pages);

    /// <summary>
    /// Clamps a position into the document and resolves the inter-page boundary to the start of the
    /// following page, so one position always names one place and consecutive pages never overlap.
    /// </summary>
    internal TextPosition Normalize(TextPosition position)
    {
        if (PageCount == 0)
        {
            return Start;
        }

        var page = Math.Clamp(position.Page, 0, PageCount - 1);
        var offset = Math.Clamp(position.Offset, 0, Page(page).Length);
        // With pages "ab\n" and "cd", (0, 3) becomes (1, 0), and an offset of 9 on page 0 clamps
        // to 3 and becomes (1, 0) as well. Only the last page keeps an offset equal to its length.
        return offset == Page(page).Length && page < PageCount - 1 ? new(page + 1, 0) : new(page, offset);
    }

    /// <summary>Text covered by [from, to), capped at <paramref name="maximumLength"/> characters. Negative caps mean uncapped.</summary>
    internal string GetText(TextPosition from, TextPosition to, int maximumLength = -1)
    {
        from = Normalize(from);
        to = Normalize(to);
        if (to <= from)
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder();
        for (var page = from.Page; page <= to.Page; page++)
        {
            var text = Page(page);
            var begin = page == from.Page ? from.Offset : 0;
            var stop = page == to.Page ? to.Offset : text.Length;
            builder.Append(text, begin, stop - begin);
            // The cap is checked once per page, so a page can overshoot it; the final substring
            // trims back to exactly maximumLength. A cap of 0 returns empty after the first page.
            if (maximumLength >= 0 && builder.Length >= maximumLength)
            {
                return builder.ToString(0, maximumLength);
            }
        }

        return builder.ToString();
    }

    /// <summary>Whether a unit may begin at this position. Characters never begin inside a surrogate pair.</summary>
    internal bool IsBoundary(TextPosition position, ReadingUnit unit)
    {
        position = Normalize(position);
        // Start and End count as boundaries for every unit, which keeps the scans in Floor and
        // Next from running off either end.
        if (position == Start || position == End)
        {
            return true;
        }

        var text = Page(position.Page);
        var offset = position.Offset;
        return unit switch
        {
            ReadingUnit.Character or ReadingUnit.Format => !char.IsLowSurrogate(text[offset]),
            ReadingUnit.Word => offset == 0 || (char.IsWhiteSpace(text[offset - 1]) && !char.IsWhiteSpace(text[offset])),
            ReadingUnit.Line or ReadingUnit.Paragraph => offset == 0 || text[offset - 1] == '\n',
            ReadingUnit.Page => offset == 0,
            _ => false,
        };
    }

    /// <summary>The nearest boundary at or before the position.</summary>
    internal TextPosition Floor(TextPosition position, ReadingUnit unit)
    {
        position = Normalize(position);
        if (unit == ReadingUnit.Document)
        {
            return Start;
        }

        // This scan stays on one page because offset 0 is always a boundary for every unit except
        // Document, which has already returned.
        for (var offset = position.Offset; offset >= 0; offset--)
        {
            var candidate = new TextPosition(position.Page, offset);
            if (IsBoundary(candidate, unit))
            {
                return candidate;
            }
        }

        // This is reached only for an unknown unit, which has no interior boundaries.
        return new(position.Page, 0);
    }

    /// <summary>The nearest boundary strictly after the position.</summary>
    internal TextPosition Next(TextPosition position, ReadingUnit unit)
    {
        position = Normalize(position);
        if (unit == ReadingUnit.Document || position >= End)
        {
            return End;
        }

        for (var page = position.Page; page < PageCount; page++)
        {
            var text = Page(page);
            for (var offset = page == position.Page ? position.Offset + 1 : 0; offset <= text.Length; offset++)
            {
                // Normalising turns a page's final offset into the next page's start. The
                // candidate > position check skips a position that would come back equal.
                var candidate = Normalize(new(page, offset));
                if (candidate > position && IsBoundary(candidate, unit))
                {
                    return candidate;
                }
            }
        }

        return End;
    }

    /// <summary>The nearest boundary strictly before the position.</summary>
    internal TextPosition Previous(TextPosition position, ReadingUnit unit = ReadingUnit.Character)
    {
        position = Normalize(position);
        if (position <= Start)
        {
            return Start;
        }

        // Stepping back from the start of a page lands on the previous page's last character,
        // which is its separator newline because that page is not the last.
        var candidate = position.Offset > 0
            ? new TextPosition(position.Page, position.Offset - 1)
            : new TextPosition(position.Page - 1, Page(position.Page - 1).Length - 1);
        return Floor(candidate, unit);
    }

    /// <summary>The unit boundaries around a position; equal ends mean the position is not inside a unit.</summary>
    internal (TextPosition Start, TextPosition End) Enclosing(TextPosition position, ReadingUnit unit)
    {
        if (unit == ReadingUnit.Document)
        {
            return (Start, End);
        }

        position = Normalize(position);
        // At the document's end the unit containing the final character is returned instead of an
        // empty one, unless the document is empty.
        if (position == End && position != Start)
        {
            position = Previous(position, ReadingUnit.Character);
        }
        var begin = Floor(position, unit);
        return (begin, Next(begin, unit));
    }

    /// <summary>
    /// Moves a range by units and returns the count applied, which may be smaller in magnitude than asked
    /// at the document's ends. Collapsed at the insertion point, the range moves both ends with no anchor point.
    /// </summary>
    internal int Move(ref TextPosition start, ref TextPosition end, ReadingUnit unit, int count)
    {
        // Endpoints that normalise to the same place, such as (0, 3) and (1, 0), count as a
        // collapsed range.
        if (Normalize(start) == Normalize(end))
        {
            start = Normalize(start);
            var moved = MoveEndpoint(ref start, unit, count);
            end = start;
            return moved;
        }

        // A non-empty range first lands on a boundary, then counts travel within the same unit level.
        var first = Floor(start, unit);
        var applied = 0;
        for (; applied < count; applied++)
        {
            var forward = Next(first, unit);
            // Forward movement stops short of landing on End, so a moved range always still
            // encloses a non-empty unit.
            if (forward >= End)
            {
                break;
            }
            first = forward;
        }
        for (; applied > count && first > Start; applied--)
        {
            first = Previous(first, unit);
        }
        if (applied == 0)
        {
            return 0;
        }

        start = first;
        // After a move the range spans exactly one unit, whatever its length was before.
        end = Next(first, unit);
        return applied;
    }

    /// <summary>Moves a single endpoint by unit boundaries.</summary>
    internal int MoveEndpoint(ref TextPosition endpoint, ReadingUnit unit, int count)
    {
        var position = Normalize(endpoint);
        var applied = 0;
        // The count sign picks the loop: a positive count runs only the forward loop, and a
        // negative count runs only the backward loop.
        while (applied < count && position < End)
        {
            position = Next(position, unit);
            applied++;
        }
        while (applied > count && position > Start)
        {
            position = Previous(position, unit);
            applied--;
        }

        endpoint = position;
        return applied;
    }

    /// <summary>First occurrence within [<paramref name="from"/>, <paramref name="to"/>), or the last one when searching backwards.</summary>
    internal (TextPosition Start, TextPosition End)? Find(TextPosition from, TextPosition to, string text, bool backward, bool ignoreCase)
    {
        if (string.IsNullOrEmpty(text))
        {
            return null;
        }

        from = Normalize(from);
        to = Normalize(to);

        // A character offset per index in the page-joined text so a hit maps straight back to positions.
        var positions = new List<TextPosition>();
        var joined = new System.Text.StringBuilder();
        for (var page = from.Page; page <= to.Page && page < PageCount; page++)
        {
            var content = Page(page);
            var begin = page == from.Page ? from.Offset : 0;
            var stop = page == to.Page ? to.Offset : content.Length;
            for (var offset = begin; offset < stop; offset++)
            {
                positions.Add(new(page, offset));
                joined.Append(content[offset]);
            }
        }
        // The extra entry lets a hit ending at the last searched character still map its end,
        // since positions has one entry more than the joined text.
        positions.Add(to);

        var comparison = ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        var haystack = joined.ToString();
        var index = backward
            ? haystack.LastIndexOf(text, comparison)
            : haystack.IndexOf(text, comparison);
        // The end is normalised so a hit ending at a page's separator reports the next page's
        // start.
        return index < 0 ? null : (positions[index], Normalize(positions[index + text.Length]));
    }
}
