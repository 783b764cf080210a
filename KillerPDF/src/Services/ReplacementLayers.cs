/*
 * Works out which annotations on a page act together when a text and its cover form a replacement,
 * and sets that pair's flags for visibility and movement, either pair-wide or per half. FindPair
 * matches a text and a cover by page index and PairId. SelectionMembers widens a hit through
 * shared GroupId and linked pairs, and CopyMembers and MoveMembers build on both. MoveMembers ends
 * in MovableMembers, which filters through CanMove.
 */
namespace KillerPDF.Services;

/// A text annotation with the cover behind it, found by the pair id they share on one page.
public sealed record ReplacementPair(TextAnnotation Text, CoverAnnotation Cover);

public static class ReplacementLayers
{
    /// <summary>
    /// Empty input gives false, so nothing is never treated as a movable group; otherwise one
    /// member that cannot move keeps the whole set in place.
    /// </summary>
    public static bool CanMoveTogether(IEnumerable<PageAnnotation> members)
    {
        var any = false;
        foreach (var member in members) { any = true; if (!CanMove(member)) return false; }
        return any;
    }

    public static void SetLinked(ReplacementPair pair, bool linked) =>
        pair.Text.PairLinked = pair.Cover.PairLinked = linked;

    /// Only the group layer carries the link toggle.
    public static bool ShowsLinkToggle(ReplacementLayer layer) => layer == ReplacementLayer.Group;

    /// <summary>
    /// Expands breadth-first from the lead. Each reached item pulls in every member of its group on
    /// the lead's page and, when both halves are linked, its pair partner, so groups and links
    /// chain into each other. A lead not found on the page by reference gives an empty list.
    /// </summary>
    public static IReadOnlyList<PageAnnotation> SelectionMembers(PageAnnotation lead,
        IReadOnlyList<PageAnnotation> page)
    {
        if (!page.Any(item => ReferenceEquals(item, lead))) return [];
        var related = new HashSet<PageAnnotation> { lead };
        var pending = new Queue<PageAnnotation>(new[] { lead });
        while (pending.TryDequeue(out var item))
        {
            if (!string.IsNullOrEmpty(item.GroupId))
                foreach (var member in page)
                    if (member.PageIndex == lead.PageIndex
                        && member.GroupId == item.GroupId
                        && related.Add(member)) pending.Enqueue(member);
            if (FindPair(item, page) is { } p && p.Text.PairLinked && p.Cover.PairLinked
                && related.Add(item == p.Text ? p.Cover : p.Text)) pending.Enqueue(item == p.Text ? p.Cover : p.Text);
        }
        // The lead comes first and the rest follow in page order, whatever order the search
        // reached them in.
        var ordered = new List<PageAnnotation> { lead };
        foreach (var member in page)
            if (!ReferenceEquals(member, lead) && related.Remove(member)) ordered.Add(member);
        return ordered;
    }

    /// <summary>
    /// Gives null unless exactly one text and one cover share the lead's page and PairId, the lead
    /// itself counting as one of them. A second text or cover with the same id makes the pair
    /// ambiguous, so nothing is returned.
    /// </summary>
    public static ReplacementPair? FindPair(PageAnnotation lead, IReadOnlyList<PageAnnotation> page)
    {
        if (!HasPairState(lead) || !page.Any(item => ReferenceEquals(item, lead))) return null;
        TextAnnotation? text = null;
        CoverAnnotation? cover = null;
        foreach (var item in page.Distinct())
        {
            if (item.PageIndex != lead.PageIndex || item.PairId != lead.PairId) continue;
            if (item is TextAnnotation found) { if (text is not null) return null; text = found; }
            else if (item is CoverAnnotation found2) { if (cover is not null) return null; cover = found2; }
        }
        return text is null || cover is null ? null : new(text, cover);
    }

    /// <summary>
    /// Group sets the pair-wide lock on both halves and leaves each half's own lock alone; Cover or
    /// Text sets only that half's own lock. Any other layer value throws.
    /// </summary>
    public static void SetMovementAllowed(ReplacementPair pair, ReplacementLayer layer, bool allowed)
    {
        var locked = !allowed;
        switch (layer)
        {
            case ReplacementLayer.Group: pair.Text.PairMovementLocked = pair.Cover.PairMovementLocked = locked; break;
            case ReplacementLayer.Cover: pair.Cover.IsMovementLocked = locked; break;
            case ReplacementLayer.Text: pair.Text.IsMovementLocked = locked; break;
            default: throw new ArgumentOutOfRangeException(nameof(layer));
        }
    }

    /// <summary>
    /// Both locks must be off. A pair lock left on an annotation whose PairId is now empty is
    /// ignored.
    /// </summary>
    public static bool CanMove(PageAnnotation annotation) => !annotation.IsMovementLocked
        && (!HasPairState(annotation) || !annotation.PairMovementLocked);

    public static void SetVisibility(ReplacementPair pair, ReplacementLayer layer, bool visible)
    {
        switch (layer)
        {
            case ReplacementLayer.Group: pair.Text.PairVisible = pair.Cover.PairVisible = visible; break;
            case ReplacementLayer.Cover: pair.Cover.IsVisible = visible; break;
            case ReplacementLayer.Text: pair.Text.IsVisible = visible; break;
            default: throw new ArgumentOutOfRangeException(nameof(layer));
        }
    }

    public static bool IsVisible(PageAnnotation annotation) =>
        annotation.IsVisible && (!HasPairState(annotation) || annotation.PairVisible);

    /// <summary>
    /// Adds both halves of any selected item's pair even when the pair is unlinked, then sorts by
    /// position in page. Items not on the page get -1 and sort first, and OrderBy keeps their
    /// selection order.
    /// </summary>
    public static IReadOnlyList<PageAnnotation> CopyMembers(IEnumerable<PageAnnotation> selection,
        IReadOnlyList<PageAnnotation> page)
    {
        var members = new List<PageAnnotation>();
        foreach (var item in selection)
        {
            if (!members.Contains(item)) members.Add(item);
            if (FindPair(item, page) is not { } pair)
                continue;
            foreach (PageAnnotation partner in new PageAnnotation[] { pair.Cover, pair.Text })
                if (!members.Contains(partner)) members.Add(partner);
        }
        var ordered = new List<PageAnnotation>();
        ordered.AddRange(members.OrderBy(item =>
        {
            for (var index = 0; index < page.Count; index++)
                if (ReferenceEquals(page[index], item)) return index;
            return -1;
        }));
        return ordered;
    }

    public static IReadOnlyList<PageAnnotation> MovableMembers(IEnumerable<PageAnnotation> selection)
    {
        var movable = new List<PageAnnotation>();
        movable.AddRange(selection.Distinct().Where(CanMove));
        return movable;
    }

    /// <summary>
    /// For each hit, SelectionMembers supplies its group and linked partner, or just the hit when
    /// it is not on the page. The final MovableMembers pass drops every locked member, so a locked
    /// hit never moves while its unlocked partner still can.
    /// </summary>
    public static IReadOnlyList<PageAnnotation> MoveMembers(IEnumerable<PageAnnotation> selection,
        IReadOnlyList<PageAnnotation> page)
    {
        var members = new List<PageAnnotation>();
        foreach (var item in selection)
        {
            foreach (var member in SelectionMembers(item, page).DefaultIfEmpty(item))
                if (!members.Contains(member)) members.Add(member);
            // A hit whose own movement is locked still brings its pair's partner along.
            if (!CanMove(item) && (FindPair(item, page) is { } pair))
            {
                PageAnnotation partner = ReferenceEquals(item, pair.Text) ? pair.Cover : pair.Text;
                if (!members.Contains(partner)) members.Add(partner);
            }
        }
        return MovableMembers(members);
    }

    /// A replacement half that is hidden still gets the control that can show it again.
    public static bool ShowsWhenHidden(PageAnnotation annotation) =>
        HasPairState(annotation) && !IsVisible(annotation);

    /// Visibility and movement mean something only on the cover and text that may form a
    /// replacement. A general text box must not inherit a replacement-only state from one.
    private static bool HasPairState(PageAnnotation annotation) =>
        annotation is TextAnnotation or CoverAnnotation && !string.IsNullOrEmpty(annotation.PairId);
}
