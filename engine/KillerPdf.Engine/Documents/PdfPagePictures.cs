using System.Text;
using KillerPdf.Engine.Diagnostics;
using KillerPdf.Engine.Editing;
using KillerPdf.Engine.Rendering;
using PdfSharp.Pdf;
using Matrix = KillerPdf.Engine.Documents.ContentCutter.Matrix;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// A picture a page's content draws: the operation that draws it, the image's name in the page's
/// resources, its pixel size and its box on the page (user space). <paramref name="Reason"/> tells
/// why it cannot be lifted out of the page as it shows (InlineImage, NestedImage, ImageMask,
/// OptionalContent, IncompletePageState, ComplexPageState, NonAxisAlignedPlacement,
/// ClippedImage); null when it can.
/// </summary>
public sealed record PdfPagePicture(int PageIndex, int Operation, string Name, int PixelWidth, int PixelHeight, PdfContentBounds Bounds, string? Reason)
{
    /// <summary>The matrix the image's unit square is drawn with.</summary>
    internal Matrix Placement { get; init; }
}

/// <summary>
/// Finds the pictures a page draws, renders one of them alone, and takes one out of the page's
/// content, so a picture can be lifted off the page and placed again.
/// </summary>
public static class PdfPagePictures
{
    /// <summary>Every image the page's own content draws, in drawing order, with a form that draws
    /// images and an inline image as pictures that cannot be lifted.</summary>
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static IReadOnlyList<PdfPagePicture> Find(PdfDocument document, int pageIndex)
    {
        ArgumentNullException.ThrowIfNull(document);
        var page = document.Sharp.Pages[pageIndex];
        var (data, lost) = ContentStream.Decode(page);
        var shown = PdfPageInformation.Read(document)[pageIndex];
        var resources = ContentStream.Deref(page.Elements["/Resources"]) as SharpDictionary;
        var objects = ContentStream.Deref(resources?.Elements["/XObject"]) as SharpDictionary;
        var states = ContentStream.Deref(resources?.Elements["/ExtGState"]) as SharpDictionary;
        var found = new List<PdfPagePicture>();
        var saved = new Stack<State>();
        var marked = new Stack<bool>();
        // The clip starts as the page's visible area; a clip made of anything but rectangles is null.
        var state = new State(Matrix.Identity, new PdfContentBounds(shown.Left, shown.Bottom, shown.Left + shown.Width, shown.Bottom + shown.Height), false);
        PdfContentBounds? path = null;
        bool irregular = false, clipping = false;
        var operations = ContentStream.Parse(data);
        for (int index = 0; index < operations.Count; index++)
        {
            var operands = operations[index].Operands;
            double N(int i) => i < operands.Count && operands[i] is double value ? value : 0;
            switch (operations[index].Operator)
            {
                case "q": saved.Push(state); break;
                case "Q": if (saved.Count > 0) state = saved.Pop(); break;
                case "cm": state = state with { Ctm = new Matrix(N(0), N(1), N(2), N(3), N(4), N(5)).Times(state.Ctm) }; break;
                case "gs" when operands is [ContentName name] && ContentStream.Deref(states?.Elements["/" + name.Value]) is SharpDictionary look:
                    // A soft mask (mostly a dictionary), a blend (a name or an array) or an alpha below one
                    // would not come along with the picture.
                    if (SharpRead.Get(look, "/SMask") is { } mask && SharpRead.Name(mask) != "None" || SharpRead.Get(look, "/BM") is { } blend && SharpRead.Name(blend) is not ("Normal" or "Compatible")
                        || (ContentCutter.NumberOf(look.Elements["/ca"]) ?? 1) < 1)
                        state = state with { Complex = true };
                    break;
                case "re":
                    path = Union(path, ContentCutter.Box(state.Ctm, N(0), N(1), N(0) + N(2), N(1) + N(3)));
                    break;
                case "m" or "l" or "c" or "v" or "y" or "h":
                    irregular = true;
                    break;
                case "W" or "W*":
                    clipping = true;
                    break;
                case "n" or "f" or "F" or "f*" or "S" or "s" or "B" or "B*" or "b" or "b*":
                    if (clipping) state = state with { Clip = irregular || path is null || state.Clip is null ? null : Intersect(state.Clip, path) };
                    (path, irregular, clipping) = (null, false, false);
                    break;
                case "BMC" or "BDC":
                    marked.Push(operands is [ContentName { Value: "OC" }, ..]);
                    break;
                case "EMC":
                    marked.TryPop(out _);
                    break;
                case "BI":
                    found.Add(new(pageIndex, index, "", 0, 0, ContentCutter.Box(state.Ctm, 0, 0, 1, 1), "InlineImage"));
                    break;
                case "Do" when operands is [ContentName name] && ContentStream.Deref(objects?.Elements["/" + name.Value]) is SharpDictionary drawn:
                    if (drawn.Elements.GetName("/Subtype") == "/Form")
                    {
                        var inner = ContentStream.Deref((ContentStream.Deref(drawn.Elements["/Resources"]) as SharpDictionary)?.Elements["/XObject"]) as SharpDictionary;
                        var matrix = ContentCutter.Numbers(drawn.Elements["/Matrix"]) is { Length: 6 } m ? new Matrix(m[0], m[1], m[2], m[3], m[4], m[5]) : Matrix.Identity;
                        if (inner?.Elements.Values.Any(item => (ContentStream.Deref(item) as SharpDictionary)?.Elements.GetName("/Subtype") == "/Image") == true
                            && ContentCutter.Numbers(drawn.Elements["/BBox"]) is { Length: 4 } box)
                            found.Add(new(pageIndex, index, name.Value, 0, 0, ContentCutter.Box(matrix.Times(state.Ctm), box[0], box[1], box[2], box[3]), "NestedImage"));
                        break;
                    }
                    if (drawn.Elements.GetName("/Subtype") != "/Image") break;
                    var ctm = state.Ctm;
                    var bounds = ContentCutter.Box(ctm, 0, 0, 1, 1);
                    double slack = 1e-6 * (Math.Abs(ctm.A) + Math.Abs(ctm.B) + Math.Abs(ctm.C) + Math.Abs(ctm.D));
                    string? reason = drawn.Elements.GetBoolean("/ImageMask") ? "ImageMask"
                        : marked.Contains(true) || drawn.Elements.ContainsKey("/OC") ? "OptionalContent"
                        : lost is not null ? "IncompletePageState"
                        : state.Complex ? "ComplexPageState"
                        : !(Math.Abs(ctm.B) <= slack && Math.Abs(ctm.C) <= slack || Math.Abs(ctm.A) <= slack && Math.Abs(ctm.D) <= slack) ? "NonAxisAlignedPlacement"
                        : state.Clip is not { } clip || clip.Left > bounds.Left + 0.5 || clip.Bottom > bounds.Bottom + 0.5 || clip.Right < bounds.Right - 0.5 || clip.Top < bounds.Top - 0.5 ? "ClippedImage"
                        : null;
                    found.Add(new(pageIndex, index, name.Value, drawn.Elements.GetInteger("/Width"), drawn.Elements.GetInteger("/Height"), bounds, reason) { Placement = ctm });
                    break;
            }
        }
        return found;
    }

    /// <summary>
    /// The picture alone as the page shows it, upright on the unturned page: premultiplied BGRA,
    /// clear around and under it, at its own pixel size (its longer side at most
    /// <paramref name="maximumSide"/>).
    /// </summary>
    /// <exception cref="InvalidOperationException">The picture has a reason it cannot be lifted.</exception>
    public static PdfRenderedFrame Render(PdfDocument document, PdfPagePicture picture, int maximumSide = 4096)
    {
        ArgumentNullException.ThrowIfNull(picture);
        if (picture.Reason is not null) throw new InvalidOperationException("The picture cannot be lifted out of the page: " + picture.Reason + ".");
        var (m, box) = (picture.Placement, picture.Bounds);
        string content = "q " + string.Join(" ", new[] { m.A, m.B, m.C, m.D, m.E, m.F }.Select(ContentStream.Number)) + " cm " + ContentStream.Write(new ContentName(picture.Name)) + " Do Q";
        // A page of its own: nothing but the picture, its box the crop box, unturned.
        var alone = PdfDocument.Open(new PdfIncrementalPageEditor(document).SetPageContent(picture.PageIndex, Encoding.ASCII.GetBytes(content))
            .SetRotation(picture.PageIndex, 0).SetCropBox(picture.PageIndex, box.Left, box.Bottom, box.Right, box.Top).Build());
        var (width, height) = Math.Abs(m.B) > Math.Abs(m.A) ? (picture.PixelHeight, picture.PixelWidth) : (picture.PixelWidth, picture.PixelHeight);
        double fit = Math.Min(1, (double)maximumSide / Math.Max(1, Math.Max(width, height)));
        return new PdfPageRenderer(alone).Render(picture.PageIndex,
            new PdfRenderOptions(Math.Max(1, (int)(width * fit)), Math.Max(1, (int)(height * fit)), TransparentBackground: true, RenderAnnotations: false));
    }

    /// <summary>The document's bytes with the operation that draws <paramref name="picture"/> taken out of its page's content.</summary>
    public static byte[] Remove(PdfDocument document, PdfPagePicture picture)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(picture);
        var (data, _) = ContentStream.Decode(document.Sharp.Pages[picture.PageIndex]);
        var drawing = ContentStream.Parse(data)[picture.Operation];
        return new PdfIncrementalPageEditor(document).SetPageContent(picture.PageIndex, (byte[])[.. data[..drawing.Start], (byte)'\n', .. data[drawing.End..]]).Build();
    }

    private static PdfContentBounds Union(PdfContentBounds? a, PdfContentBounds b) => a is null ? b
        : new(Math.Min(a.Left, b.Left), Math.Min(a.Bottom, b.Bottom), Math.Max(a.Right, b.Right), Math.Max(a.Top, b.Top));

    private static PdfContentBounds Intersect(PdfContentBounds a, PdfContentBounds b) =>
        new(Math.Max(a.Left, b.Left), Math.Max(a.Bottom, b.Bottom), Math.Min(a.Right, b.Right), Math.Min(a.Top, b.Top));

    /// <summary>What q and Q save here: the matrix, the clip's box (null for a clip that is no
    /// rectangle) and whether an extended state in force would not come along with a picture.</summary>
    private sealed record State(Matrix Ctm, PdfContentBounds? Clip, bool Complex);
}
