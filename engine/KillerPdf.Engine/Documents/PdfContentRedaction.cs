using System.Globalization;
using System.Text;
using KillerPdf.Engine.Authoring;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SharpArray = PdfSharp.Pdf.PdfArray;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;
using SharpDocument = PdfSharp.Pdf.PdfDocument;

namespace KillerPdf.Engine.Documents;

/// <summary>An area to redact, in points relative to the page's lower-left corner.</summary>
public sealed record PdfRedactionRegion(int PageIndex, PdfContentBounds Bounds);

/// <summary>
/// A redaction mark: a /Redact annotation, not yet applied. <paramref name="Bounds"/> is relative
/// to the page's lower-left corner, as regions are; <paramref name="AnnotationIndex"/> is its index
/// in the page's /Annots (ignored when marks are written).
/// </summary>
public sealed record PdfRedactionMark(
    int PageIndex, int AnnotationIndex, PdfContentBounds Bounds, string? OverlayText, PdfRgbColor? FillColor, long AnnotationFlags);

public static class PdfRedactionMarkReader
{
    /// <summary>The /Redact annotations of every page, in page and /Annots order.</summary>
    public static IReadOnlyList<PdfRedactionMark> Read(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var pages = PdfPageInformation.Read(document);
        var marks = new List<PdfRedactionMark>();
        for (int pageIndex = 0; pageIndex < pages.Count; pageIndex++)
        {
            var annotations = ContentStream.Deref(document.Sharp.Pages[pageIndex].Elements["/Annots"]) as SharpArray;
            for (int index = 0; annotations is not null && index < annotations.Elements.Count; index++)
                if (ContentStream.Deref(annotations.Elements[index]) is SharpDictionary { } annotation
                    && annotation.Elements.GetName("/Subtype") == "/Redact" && PdfRedactionSearch.Rect(annotation) is { } rect)
                {
                    var fill = ContentCutter.Numbers(annotation.Elements["/IC"]);
                    marks.Add(new PdfRedactionMark(pageIndex, index,
                        new PdfContentBounds(rect.Left - pages[pageIndex].Left, rect.Bottom - pages[pageIndex].Bottom,
                            rect.Right - pages[pageIndex].Left, rect.Top - pages[pageIndex].Bottom),
                        (ContentStream.Deref(annotation.Elements["/OverlayText"]) as PdfString)?.Value,
                        fill is { Length: 3 } ? new PdfRgbColor(fill[0], fill[1], fill[2]) : null,
                        (long)(ContentCutter.NumberOf(annotation.Elements["/F"]) ?? 0)));
                }
        }
        return marks;
    }
}

/// <summary>
/// Applies redactions so that what they cover is gone from the saved file, not only painted over.
/// Glyphs under a region are cut from the page's content stream, annotations under it are
/// removed, and the region is filled (with the colour and overlay text of a redaction mark drawn
/// at the same place, black otherwise). A page whose covered content cannot be cut safely (an
/// image under a region, Type3 fonts, forms, text in fonts whose widths are unknown) is instead
/// rasterised: drawn to pixels with the regions burnt in, and the image replaces its content.
/// </summary>
public static class PdfContentRedaction
{
    /// <summary>Pixels per point of a rasterised page (150 dpi).</summary>
    private const double RasterScale = 150d / 72;

    private const string FontName = "KPRedact";
    private const string ImageName = "KPRedactPage";

    /// <summary>Whether the overlay font (Helvetica with WinAnsi encoding, which every reader has)
    /// can draw <paramref name="text"/>.</summary>
    public static bool SupportsOverlayText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        try
        {
            return !text.Any(char.IsControl) && WinAnsi.GetByteCount(text) == text.Length;
        }
        catch (EncoderFallbackException)
        {
            return false;
        }
    }

    /// <summary>The pages, in order, whose regions can be removed only by rasterising them.</summary>
    public static IReadOnlyList<int> FindRasterPages(PdfDocument document, IReadOnlyList<PdfRedactionRegion> regions)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(regions);
        var pages = PdfPageInformation.Read(document);
        return [.. regions.GroupBy(region => region.PageIndex).OrderBy(group => group.Key)
            .Where(group => ContentCutter.Cut(document.Sharp.Pages[group.Key], Absolute(group, pages[group.Key])) is var cut
                && (cut.ImageCovered || cut.Unsafe is not null))
            .Select(group => group.Key)];
    }

    /// <summary>
    /// The document with <paramref name="regions"/> redacted. Pages in
    /// <paramref name="rasterPages"/> are rasterised; on the others the covered glyphs are cut.
    /// </summary>
    /// <exception cref="InvalidOperationException">A page not in <paramref name="rasterPages"/>
    /// needs rasterising (see <see cref="FindRasterPages"/>), or the owner password is needed.</exception>
    public static byte[] Apply(PdfDocument document, IReadOnlyList<PdfRedactionRegion> regions, IReadOnlyCollection<int> rasterPages)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(regions);
        ArgumentNullException.ThrowIfNull(rasterPages);
        var sharp = document.OpenSharp(PdfDocumentOpenMode.Modify);
        var pages = PdfPageInformation.Read(document);
        foreach (var group in regions.GroupBy(region => region.PageIndex))
        {
            var page = sharp.Pages[group.Key];
            var info = pages[group.Key];
            var boxes = Absolute(group, info);
            var marks = Marks(page);
            var paint = new StringBuilder();
            foreach (var box in boxes)
            {
                var mark = marks.FirstOrDefault(mark => Math.Abs(mark.Box.Left - box.Left) < 0.5 && Math.Abs(mark.Box.Bottom - box.Bottom) < 0.5
                    && Math.Abs(mark.Box.Right - box.Right) < 0.5 && Math.Abs(mark.Box.Top - box.Top) < 0.5);
                Paint(paint, box, mark.Fill ?? new PdfRgbColor(0, 0, 0), mark.Overlay);
            }
            if (rasterPages.Contains(group.Key))
            {
                Rasterise(document, sharp, page, group.Key, info, boxes, paint.ToString());
            }
            else
            {
                var cut = ContentCutter.Cut(page, boxes);
                if (cut.ImageCovered || cut.Unsafe is not null)
                    throw new InvalidOperationException($"Page {group.Key + 1} must be rasterised to redact it: " + (cut.Unsafe ?? "an image lies under a region."));
                SetContent(sharp, page, [.. "q\n"u8, .. cut.Content, .. cut.Closing, .. Encoding.Latin1.GetBytes(paint.ToString())]);
                FontResources(page).Elements["/" + FontName] = OverlayFont(sharp);
            }
            RemoveAnnotations(sharp, page, boxes);
        }
        return Save(sharp);
    }

    /// <summary>The document with exactly <paramref name="marks"/> as its /Redact annotations:
    /// marks already there are replaced.</summary>
    /// <exception cref="InvalidOperationException">The owner password is needed.</exception>
    public static byte[] WriteMarks(PdfDocument document, IReadOnlyList<PdfRedactionMark> marks)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(marks);
        var sharp = document.OpenSharp(PdfDocumentOpenMode.Modify);
        var pages = PdfPageInformation.Read(document);
        for (int pageIndex = 0; pageIndex < sharp.PageCount; pageIndex++)
        {
            var page = sharp.Pages[pageIndex];
            var annotations = Annotations(page);
            for (int index = annotations.Elements.Count - 1; index >= 0; index--)
                if (ContentStream.Deref(annotations.Elements[index]) is SharpDictionary annotation && annotation.Elements.GetName("/Subtype") == "/Redact")
                    annotations.Elements.RemoveAt(index);
            foreach (var mark in marks.Where(mark => mark.PageIndex == pageIndex))
            {
                var info = pages[pageIndex];
                double left = mark.Bounds.Left + info.Left, bottom = mark.Bounds.Bottom + info.Bottom;
                double right = mark.Bounds.Right + info.Left, top = mark.Bounds.Top + info.Bottom;
                var annotation = new SharpDictionary(sharp);
                annotation.Elements["/Type"] = new PdfName("/Annot");
                annotation.Elements["/Subtype"] = new PdfName("/Redact");
                annotation.Elements["/Rect"] = Reals(sharp, left, bottom, right, top);
                annotation.Elements["/QuadPoints"] = Reals(sharp, left, top, right, top, left, bottom, right, bottom);
                annotation.Elements["/F"] = new PdfInteger((int)mark.AnnotationFlags);
                annotation.Elements["/P"] = page.Reference;
                if (mark.FillColor is { } fill) annotation.Elements["/IC"] = Reals(sharp, fill.Red, fill.Green, fill.Blue);
                if (mark.OverlayText is { } overlay) annotation.Elements["/OverlayText"] = new PdfString(overlay);
                // A mark not yet applied shows as its appearance: a red outline, inside its box.
                var look = new SharpDictionary(sharp);
                look.Elements["/Type"] = new PdfName("/XObject");
                look.Elements["/Subtype"] = new PdfName("/Form");
                look.Elements["/BBox"] = Reals(sharp, left, bottom, right, top);
                look.CreateStream(Encoding.ASCII.GetBytes(string.Create(CultureInfo.InvariantCulture,
                    $"1 0 0 RG 1 w {left + 0.5:0.##} {bottom + 0.5:0.##} {right - left - 1:0.##} {top - bottom - 1:0.##} re S")));
                sharp.Internals.AddObject(look);
                var appearance = new SharpDictionary(sharp);
                appearance.Elements["/N"] = look.Reference;
                annotation.Elements["/AP"] = appearance;
                sharp.Internals.AddObject(annotation);
                annotations.Elements.Add(annotation.Reference!);
            }
        }
        return Save(sharp);
    }

    private static readonly Encoding WinAnsi = CodePagesEncodingProvider.Instance.GetEncoding(1252, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback)!;

    private static List<PdfContentBounds> Absolute(IEnumerable<PdfRedactionRegion> regions, PdfPageInformation page)
        => [.. regions.Select(region => new PdfContentBounds(region.Bounds.Left + page.Left, region.Bounds.Bottom + page.Bottom,
            region.Bounds.Right + page.Left, region.Bounds.Top + page.Bottom))];

    /// <summary>The page's redaction marks in absolute user space, with their fill and overlay text.</summary>
    private static List<(PdfContentBounds Box, PdfRgbColor? Fill, string? Overlay)> Marks(PdfPage page)
    {
        var marks = new List<(PdfContentBounds, PdfRgbColor?, string?)>();
        foreach (var item in (ContentStream.Deref(page.Elements["/Annots"]) as SharpArray)?.Elements ?? Enumerable.Empty<PdfItem>())
            if (ContentStream.Deref(item) is SharpDictionary annotation && annotation.Elements.GetName("/Subtype") == "/Redact"
                && PdfRedactionSearch.Rect(annotation) is { } rect)
            {
                var fill = ContentCutter.Numbers(annotation.Elements["/IC"]);
                string? overlay = (ContentStream.Deref(annotation.Elements["/OverlayText"]) as PdfString)?.Value;
                marks.Add((rect, fill is { Length: 3 } ? new PdfRgbColor(fill[0], fill[1], fill[2]) : null,
                    overlay is { Length: > 0 } && SupportsOverlayText(overlay) ? overlay : null));
            }
        return marks;
    }

    /// <summary>Fills <paramref name="box"/> and writes the overlay text across it, clipped to it,
    /// in black or white, whichever reads on the fill. Helvetica's widths are not at hand, so the
    /// text is sized for an average letter of 0.55 em.</summary>
    private static void Paint(StringBuilder paint, PdfContentBounds box, PdfRgbColor fill, string? overlay)
    {
        string Numbers(params double[] values) => string.Join(" ", values.Select(ContentStream.Number));
        paint.Append("q ").Append(Numbers(fill.Red, fill.Green, fill.Blue)).Append(" rg ")
            .Append(Numbers(box.Left, box.Bottom, box.Width, box.Height)).Append(" re f\n");
        if (overlay is not null)
        {
            double size = Math.Min(box.Height * 0.7, box.Width / (0.55 * overlay.Length));
            double ink = 0.2126 * fill.Red + 0.7152 * fill.Green + 0.0722 * fill.Blue < 0.5 ? 1 : 0;
            paint.Append(Numbers(box.Left, box.Bottom, box.Width, box.Height)).Append(" re W n BT /").Append(FontName).Append(' ')
                .Append(Numbers(size)).Append(" Tf ").Append(Numbers(ink, ink, ink)).Append(" rg ")
                .Append(Numbers(box.Left + (box.Width - 0.55 * size * overlay.Length) / 2, box.Bottom + (box.Height - 0.7 * size) / 2))
                .Append(" Td ").Append(ContentStream.Hex(WinAnsi.GetBytes(overlay))).Append(" Tj ET\n");
        }
        paint.Append("Q\n");
    }

    /// <summary>Replaces the page's content by a picture of it with the regions burnt in, and the
    /// paint over it; the page keeps its size, boxes and annotations.</summary>
    private static void Rasterise(PdfDocument document, SharpDocument sharp, PdfPage page, int pageIndex,
        PdfPageInformation info, List<PdfContentBounds> boxes, string paint)
    {
        var (rgb, width, height) = PdfiumText.Render(document, pageIndex, RasterScale);
        foreach (var box in boxes)
        {
            int x1 = Math.Clamp((int)Math.Floor((box.Left - info.Left) * RasterScale), 0, width);
            int x2 = Math.Clamp((int)Math.Ceiling((box.Right - info.Left) * RasterScale), 0, width);
            int y1 = Math.Clamp((int)Math.Floor((info.Bottom + info.Height - box.Top) * RasterScale), 0, height);
            int y2 = Math.Clamp((int)Math.Ceiling((info.Bottom + info.Height - box.Bottom) * RasterScale), 0, height);
            for (int y = y1; y < y2; y++) Array.Clear(rgb, (y * width + x1) * 3, (x2 - x1) * 3);
        }
        var image = new SharpDictionary(sharp);
        image.Elements["/Type"] = new PdfName("/XObject");
        image.Elements["/Subtype"] = new PdfName("/Image");
        image.Elements["/Width"] = new PdfInteger(width);
        image.Elements["/Height"] = new PdfInteger(height);
        image.Elements["/ColorSpace"] = new PdfName("/DeviceRGB");
        image.Elements["/BitsPerComponent"] = new PdfInteger(8);
        image.Elements["/Filter"] = new PdfName("/FlateDecode");
        image.CreateStream(PdfObjectWriter.Deflate(rgb));
        sharp.Internals.AddObject(image);

        var resources = new SharpDictionary(sharp);
        var objects = new SharpDictionary(sharp);
        objects.Elements["/" + ImageName] = image.Reference;
        resources.Elements["/XObject"] = objects;
        var fonts = new SharpDictionary(sharp);
        fonts.Elements["/" + FontName] = OverlayFont(sharp);
        resources.Elements["/Font"] = fonts;
        page.Elements["/Resources"] = resources;
        string place = string.Join(" ", new[] { info.Width, 0, 0, info.Height, info.Left, info.Bottom }.Select(ContentStream.Number));
        SetContent(sharp, page, Encoding.Latin1.GetBytes("q " + place + " cm /" + ImageName + " Do Q\n" + paint));
    }

    internal static void SetContent(SharpDocument sharp, PdfPage page, byte[] content)
    {
        var stream = new SharpDictionary(sharp);
        stream.Elements["/Filter"] = new PdfName("/FlateDecode");
        stream.CreateStream(PdfObjectWriter.Deflate(content));
        sharp.Internals.AddObject(stream);
        page.Elements["/Contents"] = stream.Reference;
    }

    internal static SharpDictionary OverlayFont(SharpDocument sharp)
    {
        var font = new SharpDictionary(sharp);
        font.Elements["/Type"] = new PdfName("/Font");
        font.Elements["/Subtype"] = new PdfName("/Type1");
        font.Elements["/BaseFont"] = new PdfName("/Helvetica");
        font.Elements["/Encoding"] = new PdfName("/WinAnsiEncoding");
        return font;
    }

    /// <summary>The page's own font resource dictionary, made when it has none.</summary>
    internal static SharpDictionary FontResources(PdfPage page)
    {
        if (ContentStream.Deref(page.Elements["/Resources"]) is not SharpDictionary resources)
            page.Elements["/Resources"] = resources = new SharpDictionary(page.Owner);
        if (ContentStream.Deref(resources.Elements["/Font"]) is not SharpDictionary fonts)
            resources.Elements["/Font"] = fonts = new SharpDictionary(page.Owner);
        return fonts;
    }

    private static SharpArray Annotations(PdfPage page)
    {
        if (ContentStream.Deref(page.Elements["/Annots"]) is SharpArray annotations) return annotations;
        page.Elements["/Annots"] = annotations = new SharpArray(page.Owner);
        return annotations;
    }

    /// <summary>
    /// Removes the annotations under the regions (their appearance and text would keep what the
    /// regions cover); a removed form widget leaves the form too, with its value.
    /// </summary>
    private static void RemoveAnnotations(SharpDocument sharp, PdfPage page, List<PdfContentBounds> boxes)
    {
        if (ContentStream.Deref(page.Elements["/Annots"]) is not SharpArray annotations) return;
        var fields = ContentStream.Deref((ContentStream.Deref(sharp.Internals.Catalog.Elements["/AcroForm"]) as SharpDictionary)?.Elements["/Fields"]) as SharpArray;
        for (int index = annotations.Elements.Count - 1; index >= 0; index--)
        {
            if (ContentStream.Deref(annotations.Elements[index]) is not SharpDictionary annotation || PdfRedactionSearch.Rect(annotation) is not { } rect
                || !boxes.Any(box => Math.Min(box.Right, rect.Right) > Math.Max(box.Left, rect.Left) && Math.Min(box.Top, rect.Top) > Math.Max(box.Bottom, rect.Bottom)))
                continue;
            annotations.Elements.RemoveAt(index);
            if (annotation.Elements.GetName("/Subtype") != "/Widget") continue;
            var parent = ContentStream.Deref(annotation.Elements["/Parent"]) as SharpDictionary;
            Remove(parent is null ? fields : ContentStream.Deref(parent.Elements["/Kids"]) as SharpArray, annotation);
            annotation.Elements.Remove("/V");
            if (parent is not null && (ContentStream.Deref(parent.Elements["/Kids"]) as SharpArray)?.Elements.Count is null or 0)
                Remove(fields, parent);
        }
    }

    private static void Remove(SharpArray? array, SharpDictionary item)
    {
        for (int index = (array?.Elements.Count ?? 0) - 1; index >= 0; index--)
            if (ReferenceEquals(ContentStream.Deref(array!.Elements[index]), item)) array.Elements.RemoveAt(index);
    }

    private static SharpArray Reals(SharpDocument sharp, params double[] values)
        => new(sharp, [.. values.Select(value => new PdfReal(Math.Round(value, 4)))]);

    internal static byte[] Save(SharpDocument sharp) => FormWriter.Save(sharp);
}
