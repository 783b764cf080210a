/*
 * Places pages from a list of heights into one or two columns and stacks the rows downward with a
 * fixed gap between them. It returns one slot per input page, in input order. In two-page book
 * mode the first page sits alone, centered across both columns.
 */
using System;
using System.Collections.Generic;

namespace KillerPDF.Services;

/// <summary>The measured position of one page tile in continuous rendering.</summary>
internal sealed record ContinuousPageSlot(
    int Row, int Column, double Left, double Top, double Height);

/// <summary>Builds stable row/gap geometry, including the one-page book opening.</summary>
internal static class ContinuousPageLayout
{
    internal static IReadOnlyList<ContinuousPageSlot> Create(
        IReadOnlyList<double> heights,
        double pageWidth,
        bool twoPage,
        bool book,
        double gap = 12.0)
    {
        var slots = new List<ContinuousPageSlot>();
        var top = 0.0;
        var facingColumns = twoPage ? 2 : 1;
        var page = 0;
        var row = 0;

        while (page < heights.Count)
        {
            if (twoPage && book && page == 0)
            {
                // A left edge of (pageWidth + gap) / 2 centers the lone first page across both
                // columns; for example, width 600 and gap 12 give 306.
                slots.Add(new(row, 0, (pageWidth + gap) / 2.0, top, heights[page]));
                top += heights[page++] + gap;
            }
            else
            {
                var rowHeight = 0.0;
                for (var column = 0; column < facingColumns && page < heights.Count;
                    column++, page++)
                {
                    slots.Add(new(row, column, column * (pageWidth + gap), top, heights[page]));
                    rowHeight = Math.Max(rowHeight, heights[page]);
                }

                // Each row advances by its tallest page, so the next row never overlaps it; for
                // example, heights 800 and 900 advance top by 912.
                top += rowHeight + gap;
            }

            row++;
        }

        return slots;
    }
}
