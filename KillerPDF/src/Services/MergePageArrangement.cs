
namespace KillerPDF.Services;

/// <summary>
/// User arrangement of a merge: pages, not files. One row per page of its file.
/// A file whose page count is unknown holds one row standing for all its pages, and once
/// the count is known that row becomes that many page rows.
/// </summary>
internal sealed class MergePageArrangement
{
    private readonly List<MergePage> _pages = [];
    // The count each file was listed with: an unknown count is recorded, not missing, so
    // membership and page counts stay apart.
    private readonly Dictionary<string, int?> _counts =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The arrangement, one row per page.</summary>
    internal IReadOnlyList<MergePage> Pages => _pages;

    /// <summary>A fresh arrangement with these files listed in order, page by page.</summary>
    internal static MergePageArrangement For(IEnumerable<(string Path, int? PageCount)> files)
    {
        var arrangement = new MergePageArrangement();
        foreach (var (path, pageCount) in files)
            arrangement.AddFile(path, pageCount);
        return arrangement;
    }

    /// <summary>Append a file's pages, an unknown count standing for all of them.</summary>
    internal void AddFile(string path, int? pageCount = null) => InsertFile(path, pageCount, _pages.Count);

    /// <summary>Insert a file's rows before a row; returns the rows added, none if the file is already listed.</summary>
    internal int InsertFile(string path, int? pageCount, int before)
    {
        // A file is listed at most once, whatever the case of its path.
        if (_counts.ContainsKey(path)) return 0;
        _counts[path] = pageCount;
        // An out-of-range position appends or prepends instead of throwing.
        before = Math.Clamp(before, 0, _pages.Count);
        if (pageCount is not { } count)
        {
            _pages.Insert(before, new MergePage(path, MergePage.WholeFile));
            return 1;
        }
        _pages.InsertRange(before, Enumerable.Range(0, count)
            .Select(page => new MergePage(path, page)));
        return count;
    }

    /// <summary>
    /// The file's real page count, now known: an unknown row becomes that many page rows,
    /// and known counts and membership are left alone.
    /// </summary>
    internal void ExpandFile(string path, int pageCount)
    {
        // Only a file listed with an unknown count expands. A second expansion or an unlisted file
        // does nothing.
        if (!_counts.TryGetValue(path, out var known) || known is not null) return;
        _counts[path] = pageCount;
        var unknown = _pages.FindIndex(page => SamePath(page.Path, path) && page.Page == MergePage.WholeFile);
        if (unknown < 0) return;
        // The row keeps the path as it was listed, whatever casing the caller used.
        var listed = _pages[unknown].Path;
        _pages.RemoveAt(unknown);
        _pages.InsertRange(unknown, Enumerable.Range(0, pageCount)
            .Select(page => new MergePage(listed, page)));
    }

    /// <summary>Whether the file's page count is known.</summary>
    internal bool HasCount(string path) =>
        _counts.TryGetValue(path, out var count) && count is not null;

    /// <summary>Drop a file's pages.</summary>
    internal void RemoveFile(string path)
    {
        _counts.Remove(path);
        _pages.RemoveAll(page => SamePath(page.Path, path));
    }

    /// <summary>Whether the arrangement holds this file.</summary>
    internal bool HasFile(string path) => _counts.ContainsKey(path);

    /// <summary>Reorder the arrangement to follow a file order, page order kept within a file.</summary>
    internal void FollowFileOrder(IReadOnlyList<string> files)
    {
        int Rank(MergePage page)
        {
            for (var i = 0; i < files.Count; i++)
                if (SamePath(files[i], page.Path)) return i;
            return files.Count;
        }
        // The original index is the tiebreak, so pages keep their relative order within a file.
        // Files missing from the list rank last.
        var ordered = _pages.Select((page, index) => (page, index))
            .OrderBy(entry => Rank(entry.page)).ThenBy(entry => entry.index)
            .Select(entry => entry.page).ToArray();
        _pages.Clear();
        _pages.AddRange(ordered);
    }

    /// <summary>The positions of these pages, in arrangement order; a row standing for a
    /// file whose count has since become known matches every row of that file.</summary>
    internal int[] IndicesOf(IEnumerable<MergePage> pages)
    {
        // The sorted set gives arrangement order and drops positions matched by more than one
        // requested page.
        var indices = new SortedSet<int>();
        foreach (var page in pages)
            for (var i = 0; i < _pages.Count; i++)
            {
                var held = _pages[i];
                if (!SamePath(held.Path, page.Path)) continue;
                // A stand-in wants every row, an expanded count only its own page.
                if (held.Page == page.Page || (page.Page == MergePage.WholeFile && HasCount(page.Path)))
                    indices.Add(i);
            }
        return [.. indices];
    }

    /// <summary>Remove pages at these positions.</summary>
    internal void RemoveAt(IEnumerable<int> indices)
    {
        // Removing in descending order keeps the remaining indices valid. Duplicates and
        // out-of-range positions are dropped first.
        foreach (var index in indices.Distinct().Where(i => i >= 0 && i < _pages.Count)
                     .OrderByDescending(i => i))
            _pages.RemoveAt(index);
    }

    /// <summary>
    /// Move these pages to before a row, the rows between them closing up: earlier
    /// positions are clamped, a later one names the gap after that many rows. The block
    /// lands contiguous and in its own order; returns where it starts.
    /// </summary>
    internal int MoveTo(IReadOnlyCollection<int> indices, int before)
    {
        var moved = indices.Distinct().Where(i => i >= 0 && i < _pages.Count).Order().ToArray();
        if (moved.Length == 0) return -1;
        before = Math.Clamp(before, 0, _pages.Count);
        // Each moved row above the gap closes it up by one. For example, moving rows 1 and 2
        // before row 5 removes two rows above it, so the block starts at 3 and lands before what
        // was row 5.
        var destination = before - moved.Count(index => index < before);
        var block = moved.Select(index => _pages[index]).ToArray();
        // Removing from the highest index down keeps the lower indices still pointing at the rows
        // they named.
        foreach (var index in moved.Reverse())
            _pages.RemoveAt(index);
        _pages.InsertRange(destination, block);
        return destination;
    }

    /// <summary>
    /// Step these pages one row: down past the row after the block, up past the row
    /// before it.
    /// </summary>
    internal int Step(IReadOnlyCollection<int> indices, int delta)
    {
        var moved = indices.Distinct().Where(i => i >= 0 && i < _pages.Count).Order().ToArray();
        if (moved.Length == 0) return -1;
        if (delta < 0)
        {
            // A block already at the top stays put and reports its start.
            if (moved[0] == 0) return 0;
            return MoveTo(moved, moved[0] - 1);
        }
        var last = moved[^1];
        // A block already touching the end goes to the end, which leaves it where it is.
        if (last >= _pages.Count - 1) return MoveTo(moved, _pages.Count);
        // Aiming two past the last row puts the block after the row that followed it, since the
        // block's own rows close up first. For example, rows 2 and 3 with the target 5 land at 3,
        // after the old row 4.
        return MoveTo(moved, last + 2);
    }

    /// <summary>
    /// Whether the arrangement is every file's pages in file order, as recorded counts
    /// predict; an unknown count predicts its single row. False means pages have come apart
    /// from their files, and only this arrangement remembers the order.
    /// </summary>
    internal bool IsPlainOrder(IReadOnlyList<string> files) =>
        _pages.SequenceEqual(For(files.Select(path =>
            (path, _counts.TryGetValue(path, out var count) ? count : 0))).Pages);

    /// <summary>
    /// The transform taking the listing to this arrangement: the pages kept and the order
    /// among them, or null when no listed page is kept. Unknown counts fall straight out:
    /// a row standing for a file keeps all its rows, an expanded count keeps only its own.
    /// </summary>
    internal static MergePagePlan? Plan(
        IReadOnlyList<MergePage> pages,
        IReadOnlyList<(string Path, int Count)> merged)
    {
        var offsets = new Dictionary<string, (int Start, int Count)>(StringComparer.OrdinalIgnoreCase);
        var total = 0;
        foreach (var (path, count) in merged)
        {
            // Keys are full paths so a relative and an absolute spelling of one file meet. Each
            // file's pages take the next run of merged indices.
            offsets[Full(path)] = (total, count);
            total += count;
        }
        var kept = new List<int>();
        foreach (var page in pages)
        {
            // A page whose file is not in the merged list keeps nothing.
            if (!offsets.TryGetValue(Full(page.Path), out var span)) continue;
            if (page.Page == MergePage.WholeFile) kept.AddRange(Enumerable.Range(span.Start, span.Count));
            else if (page.Page >= 0 && page.Page < span.Count) kept.Add(span.Start + page.Page);
        }
        kept = kept.Distinct().ToList();
        if (kept.Count == 0) return null;
        var keptSet = new HashSet<int>(kept);
        var removed = Enumerable.Range(0, total).Where(index => !keptSet.Contains(index)).ToArray();
        var survivors = Enumerable.Range(0, total).Where(keptSet.Contains).ToArray();
        var position = new Dictionary<int, int>();
        for (var i = 0; i < survivors.Length; i++) position[survivors[i]] = i;
        // Each kept merged index is translated to its rank among the survivors, the numbering left
        // after removals. For example, with 4 merged pages and kept 3, 0, the survivors are 0 and
        // 3 and the order is 1, 0.
        var order = kept.Select(index => position[index]).ToArray();
        // Survivors already in ascending order need no reorder, so the plan carries a null order.
        var identity = order.Select((value, index) => value == index).All(same => same);
        return new MergePagePlan(removed, identity ? null : order);
    }

    /// <summary>
    /// A plan applied to disk: removals first, so the reordered document never names a
    /// page that is gone.
    /// </summary>
    internal static void Apply(string path, MergePagePlan plan)
    {
        // Removal runs before the reorder because the order is numbered over the pages that
        // survive.
        if (plan.Removed.Count > 0) PdfEngineIntegration.RemovePages(path, plan.Removed);
        if (plan.Order is { } order) PdfEngineIntegration.ReorderPages(path, order);
    }

    private static bool SamePath(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    private static string Full(string path)
    {
        // A path that cannot be resolved is compared as written rather than failing the plan.
        try { return Path.GetFullPath(path); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException) { return path; }
    }
}
