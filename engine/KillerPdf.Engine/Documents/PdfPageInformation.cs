using KillerPdf.Engine.Objects;

namespace KillerPdf.Engine.Documents;

/// <summary>
/// A page's visible area in points (CropBox ∩ MediaBox, or the CropBox when they do not overlap),
/// its user unit and its rotation (0, 90, 180 or 270).
/// </summary>
public sealed record PdfPageInformation
{
    public double Left { get; init; }

    public double Bottom { get; init; }

    public double Width { get; init; }

    public double Height { get; init; }

    public double UserUnit { get; init; } = 1;

    public int Rotation { get; init; }

    /// <summary>One entry per page, in page order.</summary>
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static IReadOnlyList<PdfPageInformation> Read(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var pages = new List<PdfPageInformation>();
        foreach (PdfSharp.Pdf.PdfPage page in document.Sharp.Pages)
        {
            var (media, crop) = PdfPageBoxInformation.Of(page);
            double left = Math.Max(crop.Left, media.Left), bottom = Math.Max(crop.Bottom, media.Bottom);
            double right = Math.Min(crop.Right, media.Right), top = Math.Min(crop.Top, media.Top);
            if (right <= left || top <= bottom)
                (left, bottom, right, top) = (crop.Left, crop.Bottom, crop.Right, crop.Top);
            double unit = PdfPageBoxInformation.Number(page, "/UserUnit") is double given && given > 0 ? given : 1;
            int quarters = (int)((PdfPageBoxInformation.Number(page, "/Rotate") ?? 0) / 90 % 4);
            pages.Add(new PdfPageInformation
            {
                Left = left,
                Bottom = bottom,
                Width = right - left,
                Height = top - bottom,
                UserUnit = unit,
                Rotation = (quarters + 4) % 4 * 90,
            });
        }
        return pages;
    }
}

/// <summary>A page box in points, its corners ordered.</summary>
public sealed record PdfPageBoxBounds(double Left, double Bottom, double Right, double Top)
{
    public double Width => Right - Left;

    public double Height => Top - Bottom;
}

/// <summary>A page's MediaBox and CropBox as they apply, inherited ones included; a missing
/// CropBox is the MediaBox, a missing MediaBox is US Letter.</summary>
public sealed record PdfPageBoxInformation(PdfPageBoxBounds MediaBox, PdfPageBoxBounds CropBox)
{
    /// <summary>One entry per page, in page order.</summary>
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public static IReadOnlyList<PdfPageBoxInformation> Read(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        return [.. document.Sharp.Pages.Cast<PdfSharp.Pdf.PdfPage>().Select(Of)];
    }

    /// <summary>PDFsharp has already copied inherited boxes into the page when it flattened the tree.</summary>
    internal static PdfPageBoxInformation Of(PdfSharp.Pdf.PdfPage page)
    {
        var media = Box(page, "/MediaBox") ?? new PdfPageBoxBounds(0, 0, 612, 792);
        return new(media, Box(page, "/CropBox") ?? media);
    }

    private static PdfPageBoxBounds? Box(PdfSharp.Pdf.PdfPage page, string key)
    {
        if (Value(page, key) is not PdfArray { Count: 4 } array) return null;
        double[] n = [.. array.Select(item => item switch { PdfInteger i => i.Value, PdfReal r => r.Value, _ => double.NaN })];
        if (n.Any(value => !double.IsFinite(value))) return null;
        return new(Math.Min(n[0], n[2]), Math.Min(n[1], n[3]), Math.Max(n[0], n[2]), Math.Max(n[1], n[3]));
    }

    internal static double? Number(PdfSharp.Pdf.PdfPage page, string key) => Value(page, key) switch
    {
        PdfInteger integer => integer.Value,
        PdfReal real => real.Value,
        _ => null,
    };

    private static PdfObject Value(PdfSharp.Pdf.PdfPage page, string key)
        => SharpObjects.Convert(page.Elements[key] is PdfSharp.Pdf.Advanced.PdfReference reference ? reference.Value : page.Elements[key]);
}

/// <summary>A rectangle in points; see each producer for the origin it is measured from.</summary>
public sealed record PdfContentBounds(double Left, double Bottom, double Right, double Top)
{
    public double Width => Right - Left;

    public double Height => Top - Bottom;
}
