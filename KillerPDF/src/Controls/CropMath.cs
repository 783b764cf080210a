/*
 * Pure helpers for the crop tool that turn a typed page list into sorted zero-based indices,
 * choose which pages a crop box applies to, and convert a rectangle drawn on the canvas into a
 * crop box in PDF page units. SelectPages hands a non-blank range string to ParsePageRange.
 * ToCropBox first maps canvas coordinates into reference-page units through
 * RedactionGeometry.CanvasToPage, then rescales them to the target page's own size. No state is
 * kept between calls.
 */
using System.Windows;
using KillerPDF.Services;

namespace KillerPDF.Controls;

internal static class CropMath
{
    // Parse a page spec ("1,3-5,12") into zero-based page indices. Unparseable or no page in range → null.
    internal static int[]? ParsePageRange(
        string input,
        int pageCount)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return null;
        }

        // A set drops duplicates, so "2,1-3" yields index 1 once; the indices are sorted only at
        // the end.
        HashSet<int> set = [];

        // Empty pieces are skipped, so stray commas as in "1,,3" do not fail the parse.
        foreach (string raw in
                 input.Split(
                     new[] { ',' },
                     StringSplitOptions.RemoveEmptyEntries))
        {
            string part = raw.Trim();

            if (part.Contains('-'))
            {
                // A piece with more than one dash, such as "1-2-3", fails the length check. A
                // negative number such as "-2" splits into "" and "2", and the empty end fails
                // TryParse. Either case rejects the whole input.
                string[] ends = part.Split('-');

                if (ends.Length != 2
                    || !int.TryParse(
                        ends[0].Trim(),
                        out int a)
                    || !int.TryParse(
                        ends[1].Trim(),
                        out int b))
                {
                    return null;
                }

                // Both ends are clamped to 1..pageCount. On a 10-page document "8-15" gives lo 8
                // and hi 10, so it adds indices 7, 8 and 9. A reversed range such as "5-3" adds
                // nothing but does not fail.
                int lo =
                    Math.Max(
                        1,
                        a);

                int hi =
                    Math.Min(
                        pageCount,
                        b);

                for (int p = lo;
                     p <= hi;
                     p++)
                {
                    if (p >= 1
                        && p <= pageCount)
                    {
                        set.Add(p - 1);
                    }
                }
            }
            else
            {
                if (!int.TryParse(
                        part,
                        out int p))
                {
                    return null;
                }

                // A single page outside the document, such as "0" or "99" on 10 pages, is ignored
                // rather than rejecting the input.
                if (p >= 1
                    && p <= pageCount)
                {
                    set.Add(p - 1);
                }
            }
        }

        // Input made only of out-of-range pages, such as "99" on 10 pages, ends here as null, just
        // like unparseable text.
        return set.Count == 0
            ? null
            : set.OrderBy(x => x).ToArray();
    }

    // A negative crop page index falls back to the page currently shown.
    internal static int BoxPage(
        int cropPageIndex,
        int currentPage) =>
        cropPageIndex < 0
            ? currentPage
            : cropPageIndex;

    // Pages a box applies to: all pages, else the range, else the box page.
    internal static int[] SelectPages(
        bool all,
        string range,
        int pageCount,
        int boxPage)
    {
        if (all)
        {
            // When all is set, the range string is ignored; a page count of 0 gives an empty
            // array.
            return Enumerable.Range(
                    0,
                    pageCount)
                .ToArray();
        }

        if (!string.IsNullOrWhiteSpace(range))
        {
            // ParsePageRange can return null, and that null reaches the caller unchanged despite
            // the int[] return type, so callers must check for it.
            return ParsePageRange(
                range,
                pageCount)!;
        }

        // Used only when all is false and the range is blank; the page usually comes from BoxPage.
        return [boxPage];
    }

    // Canvas rect → crop box (x, y, width, height) in PDF user space, clamped to the page and offset by its origin.
    internal static (double X, double Y, double W, double H) ToCropBox(
        Rect canvasRect,
        double refPageWidth,
        double refPageHeight,
        double canvasWidth,
        double canvasHeight,
        int rotation,
        double pageLeft,
        double pageBottom,
        double pageWidth,
        double pageHeight)
    {
        (
            double rx,
            double ry,
            double rw,
            double rh) =
            RedactionGeometry.CanvasToPage(
                canvasRect,
                refPageWidth,
                refPageHeight,
                canvasWidth,
                canvasHeight,
                rotation);

        // Scaling by pageWidth/refPageWidth lets a box drawn over the reference page land
        // proportionally on a page of another size. For example, with a reference width of 612 and
        // a page width of 306, rx 100 becomes llx 50. The third and fourth values are scaled the
        // same way.
        double llx =
            rx * pageWidth
            / refPageWidth;

        double lly =
            ry * pageHeight
            / refPageHeight;

        double ux =
            rw * pageWidth
            / refPageWidth;

        double uy =
            rh * pageHeight
            / refPageHeight;

        // The clamps keep the box within 0..pageWidth and 0..pageHeight in page-local units,
        // before the origin offset is added.
        llx =
            Math.Max(
                0,
                llx);

        lly =
            Math.Max(
                0,
                lly);

        ux =
            Math.Min(
                pageWidth,
                ux);

        uy =
            Math.Min(
                pageHeight,
                uy);

        // A degenerate drag still yields at least one unit of width and height. For example, llx
        // 40 with ux 40.3 gives ux 41.
        if (ux - llx < 1)
        {
            ux = llx + 1;
        }

        if (uy - lly < 1)
        {
            uy = lly + 1;
        }

        // The page's left and bottom are added because a page's user-space box need not start at
        // (0,0).
        return
        (
            llx + pageLeft,
            lly + pageBottom,
            ux - llx,
            uy - lly
        );
    }
}
