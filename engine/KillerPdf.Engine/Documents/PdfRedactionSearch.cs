using System.Numerics;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using SharpArray = PdfSharp.Pdf.PdfArray;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;

namespace KillerPdf.Engine.Documents;

public enum PdfRedactionSearchKind
{
    /// <summary>The query as plain text.</summary>
    Text,
    /// <summary>The query as a .NET regular expression.</summary>
    Regex,
    Email,
    Phone,
    /// <summary>US social security numbers written 123-45-6789 or 123 45 6789.</summary>
    Ssn,
    /// <summary>Payment card numbers of 13 to 19 digits that pass the Luhn check.</summary>
    CardNumber,
    /// <summary>International bank account numbers whose check digits pass mod 97.</summary>
    Iban,
}

/// <summary>Where a match lies: in page text or in a form field's value.</summary>
public enum PdfRedactionTargetKind
{
    Text,
    FormField,
}

public sealed record PdfRedactionSearchOptions
{
    public PdfRedactionSearchKind Kind { get; init; }

    /// <summary>The text or pattern for <see cref="PdfRedactionSearchKind.Text"/> and
    /// <see cref="PdfRedactionSearchKind.Regex"/>; the other kinds ignore it.</summary>
    public string Query { get; init; } = "";

    public bool MatchCase { get; init; }

    /// <summary>How long one pattern may run over one text before it gives up with a
    /// RegexMatchTimeoutException; zero or less runs without a limit.</summary>
    public TimeSpan Timeout { get; init; }

    /// <summary>Carried into each match for the redaction it becomes.</summary>
    public string? ReasonCode { get; init; }

    /// <summary>Carried into each match for the redaction it becomes.</summary>
    public string? OverlayText { get; init; }
}

/// <summary>
/// One find to redact. <paramref name="Bounds"/> is in points relative to the page's lower-left
/// corner. Ids: a page-text match is <c>page&lt;n&gt;:&lt;start&gt;:&lt;length&gt;</c> (offsets
/// in the page text as <see cref="PdfPageContent"/> describes it); an annotation match is
/// <c>annotation:&lt;page&gt;:&lt;index in /Annots&gt;</c>, one per annotation, covering it whole.
/// </summary>
public sealed record PdfRedactionMatch(
    string Id, int PageIndex, string Text, PdfContentBounds Bounds, int AnnotationIndex, int ObjectNumber,
    string? ReasonCode, string? OverlayText, PdfRedactionTargetKind TargetKind)
{
    /// <summary>One box per word the match touches when it spans several; empty when
    /// <see cref="Bounds"/> alone covers it.</summary>
    public IReadOnlyList<PdfContentBounds> Areas { get; init; } = [];
}

/// <summary>Matches, and the pages whose annotations could not be read.</summary>
public sealed record PdfRedactionReview(IReadOnlyList<PdfRedactionMatch> Matches, IReadOnlyList<int> UnreadableAnnotationPages);

/// <summary>A match in plain text: <paramref name="Text"/> is the run at
/// <paramref name="Position"/> for <paramref name="Length"/> characters.</summary>
public sealed record PdfRedactionTextSpan(int Position, int Length, string Text);

/// <summary>
/// Finds what to redact. Text is folded with <see cref="PdfSearchText"/> before it is matched,
/// and matches are reported in the text as it was.
/// </summary>
public static class PdfRedactionSearch
{
    /// <summary>Searches page text; a null page (one that could not be read) is skipped.</summary>
    public static PdfRedactionReview Find(IReadOnlyList<PdfPageContent?> pages, PdfRedactionSearchOptions options)
    {
        ArgumentNullException.ThrowIfNull(pages);
        ArgumentNullException.ThrowIfNull(options);
        var matches = new List<PdfRedactionMatch>();
        for (int pageIndex = 0; pageIndex < pages.Count; pageIndex++)
        {
            if (pages[pageIndex] is not { } page) continue;
            // Each letter's offset in the words joined by one space.
            var letters = new List<(int Offset, int Word, PdfContentBounds Box)>();
            int offset = 0;
            for (int word = 0; word < page.Words.Count; word++)
            {
                foreach (var letter in page.Words[word].Letters)
                {
                    letters.Add((offset, word, letter.BoundingBox));
                    offset += letter.Value.Length;
                }
                offset++;
            }
            string text = string.Join(" ", page.Words.Select(word => word.Text));
            int first = 0;
            foreach (var span in FindInText(text, options))
            {
                // Spans come in text order, as the letters do.
                while (first < letters.Count && letters[first].Offset < span.Position) first++;
                var covered = letters.Skip(first).TakeWhile(letter => letter.Offset < span.Position + span.Length).ToList();
                if (covered.Count == 0) continue;
                var areas = covered.GroupBy(letter => letter.Word).Select(group => Union(group.Select(letter => letter.Box))).ToList();
                matches.Add(new PdfRedactionMatch("page" + pageIndex + ":" + span.Position + ":" + span.Length, pageIndex, span.Text,
                    Union(areas), -1, 0, options.ReasonCode, options.OverlayText, PdfRedactionTargetKind.Text)
                {
                    Areas = areas.Count > 1 ? areas : [],
                });
            }
        }
        return new PdfRedactionReview(matches, []);
    }

    /// <summary>
    /// Searches form field values and the text of annotations (their /Contents; a popup is left to
    /// its parent). A match covers the annotation's /Rect, relative to the page like text matches.
    /// </summary>
    public static PdfRedactionReview FindInAnnotations(PdfDocument document, PdfRedactionSearchOptions options)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(options);
        var matches = new List<PdfRedactionMatch>();
        var unreadable = new List<int>();
        var pages = PdfPageInformation.Read(document);
        for (int pageIndex = 0; pageIndex < pages.Count; pageIndex++)
        {
            try
            {
                var annotations = ContentStream.Deref(document.Sharp.Pages[pageIndex].Elements["/Annots"]) as SharpArray;
                for (int index = 0; annotations is not null && index < annotations.Elements.Count; index++)
                {
                    var item = annotations.Elements[index];
                    if (ContentStream.Deref(item) is not SharpDictionary annotation) continue;
                    string subtype = annotation.Elements.GetName("/Subtype");
                    if (subtype is "/Popup" or "/Link") continue;
                    bool field = subtype == "/Widget";
                    string? value = field ? FieldValue(annotation) : TextOf(annotation.Elements["/Contents"]);
                    if (string.IsNullOrEmpty(value) || Rect(annotation) is not { } rect) continue;
                    var found = FindInText(value, options).FirstOrDefault();
                    if (found is null) continue;
                    var page = pages[pageIndex];
                    matches.Add(new PdfRedactionMatch("annotation:" + pageIndex + ":" + index, pageIndex, found.Text,
                        new PdfContentBounds(rect.Left - page.Left, rect.Bottom - page.Bottom, rect.Right - page.Left, rect.Top - page.Bottom),
                        index, (item as PdfSharp.Pdf.Advanced.PdfReference)?.ObjectNumber ?? 0, options.ReasonCode, options.OverlayText,
                        field ? PdfRedactionTargetKind.FormField : PdfRedactionTargetKind.Text));
                }
            }
            catch (Exception error) when (error is not (OutOfMemoryException or RegexMatchTimeoutException or ArgumentException))
            {
                unreadable.Add(pageIndex);
            }
        }
        return new PdfRedactionReview(matches, unreadable);
    }

    /// <exception cref="ArgumentException">A Regex query is no valid pattern.</exception>
    /// <exception cref="RegexMatchTimeoutException">The pattern ran past the timeout.</exception>
    public static IReadOnlyList<PdfRedactionTextSpan> FindInText(string text, PdfRedactionSearchOptions options)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(options);
        var spans = new List<PdfRedactionTextSpan>();
        if (Pattern(options) is not { } pattern) return spans;
        string folded = PdfSearchText.Fold(text, out int[] origin);
        for (var match = pattern.Match(folded); match.Success; match = match.NextMatch())
        {
            int length = match.Length;
            // An IBAN runs on in groups, so text after it can join the match: shorter runs are
            // tried until one passes its check.
            while (length > 0 && !Valid(options.Kind, match.Value[..length]))
                length = options.Kind == PdfRedactionSearchKind.Iban ? length - 1 : 0;
            if (length == 0) continue;
            int start = origin[match.Index], end = origin[match.Index + length - 1] + 1;
            // The last folded character may stand for a cluster of several (a letter and its accent).
            while (end < text.Length && end < origin[match.Index + length]
                && (char.IsLowSurrogate(text[end]) || char.GetUnicodeCategory(text[end]) is System.Globalization.UnicodeCategory.NonSpacingMark))
                end++;
            spans.Add(new PdfRedactionTextSpan(start, end - start, text[start..end]));
        }
        return spans;
    }

    private static Regex? Pattern(PdfRedactionSearchOptions options)
    {
        var timeout = options.Timeout > TimeSpan.Zero ? options.Timeout : Regex.InfiniteMatchTimeout;
        var ignoreCase = options.MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase;
        string? pattern = options.Kind switch
        {
            PdfRedactionSearchKind.Text => PdfSearchText.Fold(options.Query) is var query && query.Trim().Length > 0 ? Regex.Escape(query) : null,
            PdfRedactionSearchKind.Regex => options.Query.Length > 0 ? options.Query : null,
            PdfRedactionSearchKind.Email => @"(?<![\w.%+-])[\w.%+-]+@[\w-]+(?:\.[\w-]+)*\.\p{L}{2,}(?![\w-])",
            // Ten to fifteen digits in groups, with an optional country code and area code in
            // parentheses; the digit count is checked after.
            PdfRedactionSearchKind.Phone => @"(?<![\w+])(?:\+\d{1,3}[ .-]?)?(?:\(\d{1,4}\)[ .-]?)?\d{2,4}(?:[ .-]?\d{2,4}){1,4}(?![\w])",
            PdfRedactionSearchKind.Ssn => @"(?<![\w-])\d{3}([- ])\d{2}\1\d{4}(?![\w-])",
            PdfRedactionSearchKind.CardNumber => @"(?<![\w-])\d(?:[ -]?\d){12,18}(?![\w-])",
            PdfRedactionSearchKind.Iban => @"(?<![\w])[A-Z]{2}\d{2}(?: ?[A-Z0-9]){11,30}(?![\w])",
            _ => null,
        };
        if (pattern is null) return null;
        var kindOptions = options.Kind is PdfRedactionSearchKind.Text or PdfRedactionSearchKind.Regex or PdfRedactionSearchKind.Email
            ? ignoreCase : RegexOptions.None;
        return new Regex(pattern, kindOptions | RegexOptions.CultureInvariant, timeout);
    }

    /// <summary>The checks a pattern cannot make: digit counts, number ranges and check digits.</summary>
    private static bool Valid(PdfRedactionSearchKind kind, string value)
    {
        string digits = new([.. value.Where(char.IsAsciiLetterOrDigit)]);
        switch (kind)
        {
            case PdfRedactionSearchKind.Phone:
                return digits.Length is >= 10 and <= 15;
            case PdfRedactionSearchKind.Ssn:
                // No area 000, 666 or 9xx, no group 00, no serial 0000.
                return digits[..3] is not ("000" or "666") && digits[0] != '9' && digits[3..5] != "00" && digits[5..] != "0000";
            case PdfRedactionSearchKind.CardNumber:
                int sum = 0;
                for (int i = 0; i < digits.Length; i++)
                {
                    int digit = digits[^(i + 1)] - '0';
                    if (i % 2 == 1) digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
                    sum += digit;
                }
                return sum % 10 == 0;
            case PdfRedactionSearchKind.Iban:
                // The country and check digits move to the end, letters become 10..35, and the
                // whole number leaves 1 when divided by 97.
                if (digits.Length is < 15 or > 34 || !char.IsAsciiLetterOrDigit(value[^1])) return false;
                string moved = digits[4..] + digits[..4];
                var number = BigInteger.Parse(string.Concat(moved.Select(c => char.IsAsciiDigit(c) ? c.ToString() : (c - 'A' + 10).ToString())));
                return number % 97 == 1;
            default:
                return true;
        }
    }

    internal static PdfContentBounds Union(IEnumerable<PdfContentBounds> boxes)
    {
        var list = boxes as IReadOnlyCollection<PdfContentBounds> ?? [.. boxes];
        return new PdfContentBounds(list.Min(box => box.Left), list.Min(box => box.Bottom), list.Max(box => box.Right), list.Max(box => box.Top));
    }

    /// <summary>A field's value: /V of the widget or of the field above it; an array of choices
    /// reads as its items on lines of their own.</summary>
    private static string? FieldValue(SharpDictionary widget)
    {
        for (var field = widget; field is not null; field = ContentStream.Deref(field.Elements["/Parent"]) as SharpDictionary)
        {
            var value = ContentStream.Deref(field.Elements["/V"]);
            if (value is null) continue;
            return value is SharpArray choices
                ? string.Join("\n", choices.Elements.Select(TextOf).OfType<string>())
                : TextOf(value);
        }
        return null;
    }

    private static string? TextOf(PdfItem? item) => ContentStream.Deref(item) switch
    {
        PdfString text => text.Value,
        PdfName name => name.Value.TrimStart('/'),
        _ => null,
    };

    /// <summary>An annotation's /Rect in absolute user space, corners ordered.</summary>
    internal static PdfContentBounds? Rect(SharpDictionary annotation)
    {
        if (ContentStream.Deref(annotation.Elements["/Rect"]) is not SharpArray { Elements.Count: 4 } array) return null;
        double[] n = [.. array.Elements.Select(ContentStream.Deref).Select(item => item switch
        {
            PdfInteger i => i.Value,
            PdfReal r => r.Value,
            PdfLongInteger l => l.Value,
            _ => double.NaN,
        })];
        if (n.Any(value => !double.IsFinite(value))) return null;
        return new PdfContentBounds(Math.Min(n[0], n[2]), Math.Min(n[1], n[3]), Math.Max(n[0], n[2]), Math.Max(n[1], n[3]));
    }
}
