/*
 * Page arithmetic for the preview in three layouts. Single shows one page at a time, TwoPage pairs
 * pages from the first, and Book shows the first page alone and pairs the rest. Spreads lists the
 * (left, right) pairs, SpreadOf and NeighborStarts locate a page among them, and PageSize and
 * FrameWidthFor convert between frame size and page size using the fixed margin and gap.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace KillerPDF.Controls;

/// <summary>Page-spread arithmetic for the preview: single pages, two-page spreads, or book spreads.</summary>
internal static class PreviewSpreads
{
    public const double Margin = 16;
    public const double Gap = 12;
    public const double MinSpreadPage = 162;

    public static PreviewLayout FromViewer(bool twoPage, bool bookMode)
    {
        if (twoPage)
            return bookMode ? PreviewLayout.Book : PreviewLayout.TwoPage;
        return PreviewLayout.Single;
    }

    /// <summary>
    /// TwoPage rounds down to even, so 5 becomes 4. Book pairs (1,2), (3,4) and so on, so odd pages
    /// stay put and even pages step back one: 4 becomes 3.
    /// </summary>
    public static int SpreadStart(int index, bool book)
    {
        if (!book)
            return index - index % 2;
        if (index != 0)
            return index - (index + 1) % 2;
        return 0;
    }

    /// <summary>(left, right) page per spread; right is -1 for a lone page.</summary>
    public static IReadOnlyList<(int, int)> Spreads(int count, PreviewLayout layout)
    {
        var spreads = new List<(int, int)>();
        bool book = layout == PreviewLayout.Book;
        int page = 0;
        while (page < count)
        {
            // A page stands alone in Single layout, as the book cover, or as the last page. For
            // example, Book with 5 pages gives (0,-1), (1,2), (3,4).
            bool alone = layout == PreviewLayout.Single || (book && page == 0) || !(page + 1 < count);
            spreads.Add((page, alone ? -1 : page + 1));
            page += alone ? 1 : 2;
        }
        return spreads;
    }

    public static int SpreadOf(int index, int count, PreviewLayout layout)
    {
        var spreads = Spreads(count, layout);
        for (int i = 0; i < spreads.Count; i++)
        {
            if (spreads[i].Item1 == index || spreads[i].Item2 == index)
                return i;
        }
        // When no spread matched, a non-negative index maps to the last spread and anything else
        // to the first. An empty list gives 0.
        if (spreads.Count != 0)
            return index >= 0 ? spreads.Count - 1 : 0;
        return 0;
    }

    /// <summary>Start pages of the next and previous spreads around <paramref name="index"/>.</summary>
    public static int[] NeighborStarts(int index, int count, PreviewLayout layout)
    {
        if (index < 0 || index >= count)
            return Array.Empty<int>();
        bool single = layout == PreviewLayout.Single;
        bool book = layout == PreviewLayout.Book;
        int start = single ? index : SpreadStart(index, book);
        bool alone = single || (book && start == 0) || !(start + 1 < count);
        int next = start + (alone ? 1 : 2);
        // For example, Book at index 4 with 6 pages has start 3, next 5 and previous
        // SpreadStart(2) = 1. The result is [5, 1], with next listed first.
        int previous = start == 0 ? -1 : single ? start - 1 : SpreadStart(start - 1, book);
        var starts = new List<int>(2);
        if (next < count)
            starts.Add(next);
        if (previous >= 0)
            starts.Add(previous);
        return starts.ToArray();
    }

    /// <summary>
    /// Needs at least 2*162 + 12 + 32 = 368.
    /// </summary>
    public static bool FitsTwo(double frameWidth) => frameWidth >= 2 * MinSpreadPage + Gap + 2 * Margin;

    public static Size PageSize(Size frame, double aspect, int pages)
    {
        int n = Math.Max(1, pages);
        if (!(aspect > 0))
            aspect = 1;
        // Aspect is height over width. For example, an 800x600 frame at aspect 1.5 with 2 pages
        // gives byWidth 378 and byHeight 378.67, so pages are 378 x 567.
        double byWidth = (frame.Width - 2 * Margin - Gap * (n - 1)) / n;
        double byHeight = (frame.Height - 2 * Margin) / aspect;
        double width = Math.Max(0, Math.Min(byWidth, byHeight));
        return new Size(width, width * aspect);
    }

    public static double FrameWidthFor(double frameHeight, double aspect, int pages)
    {
        int n = Math.Max(1, pages);
        if (!(aspect > 0))
            aspect = 1;
        // Inverse of PageSize when height limits the pages. For example, height 600 at aspect 1.5
        // with 2 pages gives 2*568/1.5 + 12 + 32 ≈ 801.3.
        return n * Math.Max(0, frameHeight - 2 * Margin) / aspect + Gap * (n - 1) + 2 * Margin;
    }
}
