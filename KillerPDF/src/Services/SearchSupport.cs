/*
 * Holds the search corpus, the search results and the control of background search runs. A
 * snapshot bundles the document bytes with its positioned text sources, cover rectangles and
 * unreadable pages. It can be hashed or compared to tell whether earlier search work still
 * matches. IsCovered uses the cover list to test whether a region is mostly hidden.
 * LatestSearchRunner cancels any earlier run before starting a new one and returns null for runs
 * that were superseded or fail the caller's currency check.
 */
using System.Security.Cryptography;
using System.Text.Json;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

/// <summary>
/// One piece of searchable text with its page number and its rectangle as Left, Bottom, Right and
/// Top.
/// </summary>
internal sealed record SearchTextSource(
    int Page,
    double Left,
    double Bottom,
    double Right,
    double Top,
    string Content,
    Guid AnnotationId,
    string? FieldName = null,
    bool Editable = true)
{
    internal string? WidgetId { get; init; }
    internal bool Findable { get; init; } = true;
    internal int MaximumLength { get; init; }
    internal PdfContentBounds? RedactionBounds { get; init; }
}

/// <summary>Native-search corpus. The snapshot carries document, protection and captured revision.</summary>
internal sealed record CurrentSearchSnapshot(
    byte[] Bytes,
    IReadOnlyList<SearchTextSource> Text)
{
    internal IReadOnlyList<SearchTextSource> Covers { get; init; } = Array.Empty<SearchTextSource>();
    internal OpenedProtection? Protection { get; init; }
    internal IReadOnlyList<int> UnreadablePages { get; init; } = Array.Empty<int>();
    internal PdfCapturedReadRevision? NativeRevision { get; init; }

    /// <summary>
    /// Builds a SHA-256 digest in three steps: the raw bytes, then a JSON description of the text,
    /// the covers and the unreadable pages, then the revision id if there is one. The digest is
    /// returned as uppercase hex. Protection is not part of the hash.
    /// </summary>
    internal string Fingerprint()
    {
        // The record's extra properties are internal, and System.Text.Json serializes only public
        // properties. Copying every field into an anonymous type, whose properties are public,
        // keeps them all in the JSON.
        static object Describe(SearchTextSource source) =>
            new
            {
                source.Page,
                source.Left,
                source.Bottom,
                source.Right,
                source.Top,
                source.Content,
                source.AnnotationId,
                source.FieldName,
                source.Editable,
                source.WidgetId,
                source.RedactionBounds,
                source.Findable,
                source.MaximumLength
            };
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(Bytes);
        hash.AppendData(JsonSerializer.SerializeToUtf8Bytes(new
        {
            text = Text.Select(Describe),
            covers = Covers.Select(Describe),
            UnreadablePages
        }));
        if (NativeRevision is not null)
        {
            hash.AppendData(NativeRevision.Id.ToByteArray());
        }

        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Uses the same inputs as Fingerprint but compares them directly. Bytes are compared by
    /// content. Text and cover entries use record value equality, pairwise and in order.
    /// </summary>
    internal bool SameContent(CurrentSearchSnapshot other)
    {
        return Bytes.AsSpan().SequenceEqual(other.Bytes)
            && NativeRevision?.Id == other.NativeRevision?.Id
            && Text.SequenceEqual(other.Text)
            && Covers.SequenceEqual(other.Covers)
            && UnreadablePages.SequenceEqual(other.UnreadablePages);
    }

    /// <summary>
    /// A region counts as covered when a single cover on the same page overlaps more than half of
    /// its area. For example, with bounds 0..10 by 0..10 (area 100), a cover spanning Left 0 to
    /// Right 6 overlaps 60, which is more than 50, so the region is covered. A cover ending at 5
    /// overlaps exactly 50, which is not enough. Zero-area bounds are never covered.
    /// </summary>
    internal bool IsCovered(int page, PdfContentBounds bounds)
    {
        return Covers.Any(cover =>
            cover.Page == page
            && Math.Max(0, Math.Min(bounds.Right, cover.Right) - Math.Max(bounds.Left, cover.Left))
                * Math.Max(0, Math.Min(bounds.Top, cover.Top) - Math.Max(bounds.Bottom, cover.Bottom))
                    > bounds.Width * bounds.Height * 0.5d);
    }
}

internal sealed class SearchLimitException : Exception
{
    public SearchLimitException(string message) : base(message)
    {
    }
}

internal sealed class SearchResult
{
    internal Guid? NativeRevisionId { get; init; }

    public int TotalHits { get; set; }

    internal List<SearchHit> Hits { get; } = [];

    /// <summary>PDF-space rects of every match, grouped by page.</summary>
    public Dictionary<int, List<(double Left, double Bottom, double Right, double Top)>> PageRects { get; } = [];

    /// <summary>Pages containing a match, in result order.</summary>
    public List<int> ResultPages { get; } = [];

    /// <summary>Selected pages that could not be decoded or searched.</summary>
    public List<int> UnreadablePages { get; } = [];
    public Dictionary<int, string> UnreadableMessages { get; } = [];
}

internal sealed class RedactionPagesSkippedException : InvalidOperationException
{
    internal IReadOnlyList<int> FieldPages { get; } = Array.Empty<int>();

    internal IReadOnlyList<int> ContentPages { get; } = Array.Empty<int>();

    internal RedactionPagesSkippedException(IReadOnlyList<int> fieldPages, IReadOnlyList<int> contentPages)
        : base("Some pages could not be searched for redaction.")
    {
        FieldPages = fieldPages;
        ContentPages = contentPages;
    }

    internal string Localized(string fieldPagesText, string contentPagesText)
    {
        return Describe(FieldPages, ContentPages, fieldPagesText, contentPagesText);
    }

    /// <summary>
    /// Formats each non-empty page list into its template and joins the parts with a space. When
    /// both lists are empty, the result is an empty string.
    /// </summary>
    private static string Describe(IReadOnlyList<int> fieldPages, IReadOnlyList<int> contentPages,
        string fieldPagesText, string contentPagesText)
    {
        var parts = new List<string>();
        if (fieldPages.Count > 0)
        {
            parts.Add(string.Format(fieldPagesText, SearchService.SkippedPagesText(fieldPages)));
        }

        if (contentPages.Count > 0)
        {
            parts.Add(string.Format(contentPagesText, SearchService.SkippedPagesText(contentPages)));
        }

        return string.Join(" ", parts);
    }
}

/// <summary>
/// Keeps at most one search in flight. Starting a new run cancels the previous run.
/// </summary>
internal sealed class LatestSearchRunner
{
    private CancellationTokenSource? _running;

    internal bool IsRunning => _running is not null;

    internal void Cancel()
    {
        _running?.Cancel();
        _running = null;
    }

    internal async Task<T?> RunAsync<T>(Func<CancellationToken, T> work, Func<bool> stillCurrent) where T : class
    {
        Cancel();
        using var run = new CancellationTokenSource();
        _running = run;

        // A run is current only while it is still the registered run and the caller's own check
        // also passes.
        bool IsCurrent() => ReferenceEquals(_running, run) && stillCurrent();

        try
        {
            // The token is passed to Task.Run as well, so a run cancelled before it starts ends
            // without calling the work.
            var result = await Task.Run(() => work(run.Token), run.Token);
            return IsCurrent() ? result : null;
        }
        catch (Exception) when (!IsCurrent())
        {
            // Failures of a run that is no longer current are swallowed as null. Failures of the
            // current run propagate to the caller.
            return null;
        }
        finally
        {
            // The field is cleared only if it still holds this run, so a newer run's source stays
            // in place. This also happens before the using disposes the source, so Cancel never
            // reaches a disposed source.
            if (ReferenceEquals(_running, run))
            {
                _running = null;
            }
        }
    }
}
