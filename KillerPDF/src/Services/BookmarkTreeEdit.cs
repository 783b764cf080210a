/*
 * Moves a bookmark, together with its subtree, to a new place in an outline tree that is
 * identified by object and generation numbers. Move first checks the drop with CanMove and finds
 * the node by depth-first search. It then rebuilds the tree without that node and rebuilds it
 * again with the node placed before, after or inside the target. Each rebuild produces new lists
 * of copied items rather than editing the input lists.
 */
using KillerPdf.Engine.Documents;
using System.Collections.Generic;
using System.Linq;

namespace KillerPDF.Services;

/// <summary>Moves one bookmark node within the outline: removed wherever it is, then placed relative to its landing.</summary>
internal static class BookmarkTreeEdit
{
    /// <summary>The pure transform; an invalid drop returns <paramref name="items"/> unchanged.</summary>
    internal static IReadOnlyList<PdfBookmarkInfo> Move(
        IReadOnlyList<PdfBookmarkInfo> items,
        (int Object, int Generation) moving, (int Object, int Generation) target,
        BookmarkDropPlace place)
    {
        if (!CanMove(items, moving, target))
            return items;
        // The node is captured before removal so it keeps its whole subtree, and CanMove has
        // already guaranteed that it exists.
        var node = Find(items, moving)!;
        return Insert(Remove(items, moving), node, target, place);
    }

    internal static bool CanMove(IReadOnlyList<PdfBookmarkInfo> items,
        (int Object, int Generation) moving, (int Object, int Generation) target)
    {
        if (moving == target)
            return false;
        var node = Find(items, moving);
        // A drop onto the node's own descendant is refused, because removing the subtree would
        // also remove the target and the node would then be lost.
        return node is not null && Find(items, target) is not null
            && Find(node.Children, target) is null;
    }

    private static PdfBookmarkInfo? Find(IReadOnlyList<PdfBookmarkInfo> items, (int Object, int Generation) identity)
    {
        foreach (var item in items)
        {
            // The search is depth-first and pre-order, so the first matching item wins.
            if (item.ObjectNumber == identity.Object && item.Generation == identity.Generation)
                return item;
            var inChild = Find(item.Children, identity);
            if (inChild is not null)
                return inChild;
        }
        return null;
    }

    private static IReadOnlyList<PdfBookmarkInfo> Remove(IReadOnlyList<PdfBookmarkInfo> items,
        (int Object, int Generation) identity)
    {
        // Every matching item is dropped at any depth, and each kept item's children are rebuilt
        // in the same way.
        IReadOnlyList<PdfBookmarkInfo> kept =
        [
            .. from item in items
            where item.ObjectNumber != identity.Object || item.Generation != identity.Generation
            select item with { Children = Remove(item.Children, identity) },
        ];
        return kept;
    }

    private static IReadOnlyList<PdfBookmarkInfo> Insert(IReadOnlyList<PdfBookmarkInfo> items,
        PdfBookmarkInfo node, (int Object, int Generation) target, BookmarkDropPlace place)
    {
        var result = new List<PdfBookmarkInfo>(items.Count + 1);
        foreach (var item in items)
        {
            // Items that are not the target are copied with their children searched for the
            // target, so a target at any depth is found.
            if (item.ObjectNumber != target.Object || item.Generation != target.Generation)
                result.Add(item with { Children = Insert(item.Children, node, target, place) });
            else switch (place)
            {
                case BookmarkDropPlace.Before:
                    result.Add(node);
                    result.Add(item);
                    break;
                case BookmarkDropPlace.After:
                    result.Add(item);
                    result.Add(node);
                    break;
                // Any other place nests the node as the target's first child and opens the target
                // so the moved node is visible.
                default:
                    result.Add(item with
                    {
                        Children = [node, .. item.Children],
                        IsOpen = true,
                    });
                    break;
            }
        }
        return result;
    }
}
