using System.Collections.Generic;

namespace KillerPDF.Services;

/// One merge-list entry: a page of a file, or the whole file (Page = WholeFile), so the list can
/// show the pages themselves and let each be spliced, dropped, or deleted.
internal readonly record struct MergePage(string Path, int Page)
{
    /// <summary>
    /// Real page numbers are never negative, so -1 can't collide with a page.
    /// </summary>
    internal const int WholeFile = -1;
}

/// A merge-list edit: the entry indices to remove and the new order of entries.
internal sealed record MergePagePlan(IReadOnlyList<int> Removed, IReadOnlyList<int> Order);
