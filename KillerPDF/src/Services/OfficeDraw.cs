/*
 * Converted pages are held as lists of draw operations whose y grows downward from the top of the
 * page. These pages are written into a PDF in which each page keeps its own width and height. Move
 * and AddMoved translate operations, recursing into clips so that nested content shifts with its
 * clip. Write builds one content stream per page by passing each operation through Emit. Emit
 * flips every y coordinate against that page's height, because PDF user space grows upward.
 */
namespace KillerPDF.Services;

using KillerPdf;
using KillerPdf.Engine;
using KillerPdf.Engine.Authoring;

/// <summary>
/// A converted page kept as inspectable draw operations instead of being
/// rasterized; an embedded image stays a PDF image XObject and text stays
/// real (searchable) text.
/// </summary>
internal sealed class OfficePage
{
    public OfficePage(double width, double height)
    {
        Width = width;
        Height = height;
    }

    internal double Width { get; }

    internal double Height { get; }

    internal List<OfficeDrawOp> Ops { get; } = [];
}

/// <summary>
/// Builds a document from converted pages. Each page keeps its own size
/// and every operation keeps its own numbers.
/// </summary>
internal static class OfficeDraw
{
    internal static OfficeDrawOp Move(OfficeDrawOp op, double dx, double dy)
    {
        // Records are copied with `with`, so the input operation is left untouched, and a clip's
        // children are rebuilt into a new list. An unrecognised operation type comes back
        // unchanged, without any offset.
        return op switch
        {
            OfficeTextOp t => t with { X = t.X + dx, Baseline = t.Baseline + dy },
            OfficeRectOp r => r with { X = r.X + dx, Y = r.Y + dy },
            OfficeLineOp l => l with { X1 = l.X1 + dx, Y1 = l.Y1 + dy, X2 = l.X2 + dx, Y2 = l.Y2 + dy },
            OfficeImageOp i => i with { X = i.X + dx, Y = i.Y + dy },
            OfficeClipOp c => c with
            {
                X = c.X + dx, Y = c.Y + dy,
                Ops = new List<OfficeDrawOp>(c.Ops.Select(inner => Move(inner, dx, dy))),
            },
            _ => op,
        };
    }

    /// <summary>
    /// Appends every operation from the given list, translated by
    /// dx/dy.
    /// </summary>
    internal static void AddMoved(List<OfficeDrawOp> target, IEnumerable<OfficeDrawOp> ops, double dx, double dy)
    {
        foreach (var op in ops)
        {
            target.Add(Move(op, dx, dy));
        }
    }

    internal static byte[] Write(IReadOnlyList<OfficePage> pages)
    {
        var document = new PdfDocumentBuilder();
        // An empty page list still yields a one-page document: a blank 612 by 792 page with an
        // empty content stream.
        if (pages.Count == 0)
        {
            document.AddPage(612, 792, ReadOnlyMemory<byte>.Empty);
            return document.Build();
        }

        foreach (var page in pages)
        {
            var content = new PdfContentStreamBuilder();
            foreach (var op in page.Ops)
            {
                Emit(content, op, page.Height);
            }

            document.AddPage(page.Width, page.Height, content);
        }

        return document.Build();
    }

    private static void Emit(PdfContentStreamBuilder content, OfficeDrawOp op, double pageHeight)
    {
        switch (op)
        {
            // An operation that fails its guard (empty text, a non-positive size or thickness, or
            // an empty clip) matches no case and emits nothing. Colour bytes are scaled from 0–255
            // to 0–1, so 255 gives 1.0.
            case OfficeTextOp t when t.Text.Length > 0:
                content
                    .SetFillRgb(t.Color.R / 255.0, t.Color.G / 255.0, t.Color.B / 255.0)
                    .BeginText()
                    .SetFont(t.Font, t.Size)
                    .SetTextMatrix(1, 0, 0, 1, t.X, pageHeight - t.Baseline)
                    .ShowUnicodeText(t.Text)
                    .EndText();
                break;
            // Y is the rectangle's top edge measured down from the top of the page, so its PDF
            // origin is the bottom edge. On a 792-high page, Y=100 and Height=50 give
            // 792-100-50=642.
            case OfficeRectOp r when r.Width > 0 && r.Height > 0:
                content
                    .SetFillRgb(r.Color.R / 255.0, r.Color.G / 255.0, r.Color.B / 255.0)
                    .Rectangle(r.X, pageHeight - r.Y - r.Height, r.Width, r.Height)
                    .Fill();
                break;
            case OfficeLineOp l when l.Thickness > 0:
                content
                    .SetStrokeRgb(l.Color.R / 255.0, l.Color.G / 255.0, l.Color.B / 255.0)
                    .SetLineWidth(l.Thickness)
                    .MoveTo(l.X1, pageHeight - l.Y1)
                    .LineTo(l.X2, pageHeight - l.Y2)
                    .Stroke();
                break;
            case OfficeImageOp i when i.Width > 0 && i.Height > 0:
                content.DrawImage(i.Image, i.X, pageHeight - i.Y - i.Height, i.Width, i.Height);
                break;
            // SaveState before Clip and RestoreState after the children limit the clipping path to
            // this clip's contents; without the restore, later operations on the page would stay
            // clipped. Children use the same page height because their coordinates are
            // page-absolute.
            case OfficeClipOp c when c.Width > 0 && c.Height > 0 && c.Ops.Count > 0:
                content
                    .SaveState()
                    .Rectangle(c.X, pageHeight - c.Y - c.Height, c.Width, c.Height)
                    .Clip();
                foreach (var inner in c.Ops)
                {
                    Emit(content, inner, pageHeight);
                }

                content.RestoreState();
                break;
        }
    }
}
