using KillerPDF.Services;

namespace KillerPDF.Features;

/// <summary>
/// Runs the find bar's searches for its host: one run at a time, the newest query winning, over the
/// snapshot the host captures. It keeps the result and the current hit; the host goes to the hit's
/// page and paints the hits it is given.
/// </summary>
internal sealed class SearchController(ISearchHost host)
{
    private readonly LatestSearchRunner _runner = new();
    private SearchResult? _result;
    private string _query = "";
    private int _index = -1;

    internal SearchHit? Current => _result is { } result && _index >= 0 && _index < result.Hits.Count ? result.Hits[_index] : null;

    /// <summary>
    /// Searches the document for <paramref name="query"/>; the same query again steps to the next
    /// hit, or the previous one when <paramref name="backwards"/>.
    /// </summary>
    internal async void Find(string query, bool backwards = false)
    {
        if (query == _query && _result is not null)
        {
            Step(backwards ? -1 : 1);
            return;
        }
        Clear();
        _query = query;
        if (string.IsNullOrWhiteSpace(query) || host.CurrentFile is null) return;
        long revision = host.SearchRevision;
        host.SetResultText(host.Loc("Str_Find_Searching"));
        SearchResult? result;
        try
        {
            var snapshot = host.CaptureSearchSnapshot();
            // A run the document or a newer query overtook ends with null and shows nothing.
            result = await _runner.RunAsync(token => SearchService.Search(snapshot, query, false, false, token),
                () => host.SearchRevision == revision && _query == query);
        }
        catch (Exception failure) when (failure is not OutOfMemoryException)
        {
            host.SetResultNote(failure.Message, null);
            return;
        }
        if (result is null) return;
        // A cover hides the page's text, not a text box laid over it (a replacement's new line).
        result.Hits.RemoveAll(hit => !hit.HasGeometry
            || (hit.Source?.AnnotationId ?? Guid.Empty) == Guid.Empty && host.IsCovered(hit.page, hit.left, hit.bottom, hit.right, hit.top));
        // Page order, then top to bottom, so stepping reads the document in order.
        result.Hits.Sort((a, b) => a.page != b.page ? a.page.CompareTo(b.page) : b.top.CompareTo(a.top));
        _result = result;
        // The first hit at or after the page in view comes first.
        int page = host.CurrentPageIndex;
        _index = Math.Max(0, result.Hits.FindIndex(hit => hit.page >= page));
        Show();
    }

    /// <summary>The hits on one page, in PDF space, each marked when it is the current one.</summary>
    internal IEnumerable<(SearchHit Hit, bool Current)> HitsOn(int page) =>
        _result?.Hits.Where(hit => hit.page == page).Select(hit => (hit, ReferenceEquals(hit, Current))) ?? [];

    /// <summary>Drops the result and its highlights, and stops a run in progress.</summary>
    internal void Clear()
    {
        _runner.Cancel();
        _result = null;
        _index = -1;
        _query = "";
        host.ClearHighlights();
        host.SetResultText("");
    }

    private void Step(int delta)
    {
        if (_result is not { Hits.Count: > 0 } result) return;
        _index = (_index + delta + result.Hits.Count) % result.Hits.Count;
        Show();
    }

    private void Show()
    {
        var result = _result!;
        string skipped = result.UnreadablePages.Count == 0 ? ""
            : " " + string.Format(host.Loc("Str_Search_PagesSkipped"), SearchService.SkippedPagesText(result.UnreadablePages));
        if (Current is not { } hit)
        {
            host.SetResultNote(host.Loc("Str_Find_NoMatches") + skipped, null);
            host.ClearHighlights();
            return;
        }
        host.SetResultCount(string.Format(host.Loc("Str_Find_Count"), _index + 1, result.Hits.Count) + skipped, _query);
        host.GoToPage(hit.page);
        host.RepaintHighlights();
    }
}
