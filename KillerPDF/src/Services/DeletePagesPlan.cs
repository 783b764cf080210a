using System.Collections.Generic;
using System.Linq;

namespace KillerPDF.Services;

/// <summary>
/// Normalized deletion of parsed pages: drops out-of-range, sorts and deduplicates,
/// compresses maximal runs for preview. Pure; reports when no page would remain.
/// </summary>
internal sealed class DeletePagesPlan
{
    private DeletePagesPlan(IReadOnlyList<int> pages,
        IReadOnlyList<(int First, int Last)> groups, int pageCount)
    {
        Pages = pages;
        Groups = groups;
        PageCount = pageCount;
    }

    internal IReadOnlyList<int> Pages { get; }
    internal IReadOnlyList<(int First, int Last)> Groups { get; }
    internal int PageCount { get; }
    internal int Remaining => PageCount - Pages.Count;
    internal bool HasPages => Pages.Count > 0;
    internal bool KeepsAPage => Remaining > 0;

    /// <summary>Pages in the runs after the first <paramref name="shownGroups"/>
    /// runs, i.e. those a truncated preview leaves out.</summary>
    internal int PagesAfter(int shownGroups) =>
        Groups.Skip(shownGroups).Sum(group => group.Last - group.First + 1);

    /// <summary>Why a plan over <paramref name="parsed"/> input cannot be applied, or
    /// <see cref="DeletePagesProblem.None"/>.</summary>
    internal DeletePagesProblem Problem(bool parsed)
    {
        // An unparsed or empty selection is an invalid range; a valid one that would remove every
        // page needs at least one page kept.
        if (parsed && HasPages)
            return KeepsAPage ? DeletePagesProblem.None : DeletePagesProblem.KeepOnePage;
        return DeletePagesProblem.InvalidRange;
    }

    internal static DeletePagesPlan From(IEnumerable<int> pages, int pageCount)
    {
        // Indices are zero-based; anything outside 0..pageCount-1 is dropped before sorting and
        // deduplicating.
        var normalized = pages.Where(page => page >= 0 && page < pageCount)
            .Distinct().Order().ToArray();

        var groups = new List<(int First, int Last)>();
        foreach (var page in normalized)
        {
            // The input is sorted and distinct, so a page one past the last run extends it; 1, 2,
            // 3, 7 gives (1, 3) and (7, 7).
            if (groups.Count > 0 && groups[^1].Last == page - 1)
                groups[^1] = (groups[^1].First, page);
            else
                groups.Add((page, page));
        }

        return new DeletePagesPlan(normalized, groups, pageCount);
    }
}
