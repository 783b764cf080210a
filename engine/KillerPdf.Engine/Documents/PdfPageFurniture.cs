using System.Globalization;
using System.Text;
using System.Text.Json;
using PdfSharp.Pdf.IO;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;
using SharpName = PdfSharp.Pdf.PdfName;
using SharpPage = PdfSharp.Pdf.PdfPage;

namespace KillerPdf.Engine.Documents;

public enum PdfPageFurnitureEdge
{
    Bottom,
    Top,
}

public enum PdfPageFurnitureAlignment
{
    Left,
    Center,
    Right,
}

/// <summary>
/// A Bates run: page i of the run gets Prefix + (StartNumber + i, zero-padded to DigitCount) +
/// Suffix, in Helvetica at FontSize points, set in from the page's edge by the margins.
/// </summary>
public sealed record PdfBatesMacroOptions
{
    public long StartNumber { get; init; } = 1;

    public int DigitCount { get; init; } = 6;

    public string Prefix { get; init; } = "";

    public string Suffix { get; init; } = "";

    public double FontSize { get; init; } = 10;

    public double HorizontalMargin { get; init; } = 18;

    public double VerticalMargin { get; init; } = 18;

    public PdfPageFurnitureEdge Edge { get; init; }

    public PdfPageFurnitureAlignment Alignment { get; init; } = PdfPageFurnitureAlignment.Right;

    /// <summary>Whether a number may cover text already on the page; when not, such a page fails the step.</summary>
    public bool AllowCollisions { get; init; }
}

/// <summary>Text drawn on every page of a document (Bates numbers), as a macro step.</summary>
public static class PdfPageFurnitureMacro
{
    /// <summary>The run's value that carries the next Bates number to the next file of a batch.</summary>
    private const string NextNumber = "batesNext";

    public static PdfMacroStep BatesBatchStep(PdfBatesMacroOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        return new(PdfMacroOperation.DocumentNumberOverlay, new Dictionary<string, string> { ["bates"] = JsonSerializer.Serialize(options, MacroJson.Options) });
    }

    /// <summary>Numbers the pages in order, from the number the batch has reached or the start number.</summary>
    /// <exception cref="InvalidOperationException">A number would cover page text and collisions are not allowed.</exception>
    public static PdfMacroOperationResult Execute(PdfMacroStep step, ReadOnlyMemory<byte> source,
        IReadOnlyDictionary<string, string> values, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(step);
        var options = JsonSerializer.Deserialize<PdfBatesMacroOptions>(step.Setting("bates") ?? "null", MacroJson.Options)
            ?? throw new ArgumentException("The step holds no Bates options.");
        if (options.DigitCount is < 0 or > 18 || !(options.FontSize > 0))
            throw new ArgumentOutOfRangeException(nameof(step), "The digit count or the font size is out of range.");
        long number = values.TryGetValue(NextNumber, out var next) ? long.Parse(next, CultureInfo.InvariantCulture) : options.StartNumber;
        var document = PdfReader.Open(new MemoryStream(source.ToArray()), PdfDocumentOpenMode.Modify);
        var text = options.AllowCollisions ? null : Rendering.Pdfium.Pages(source, page => page.GetCharacters().Where(c => !char.IsWhiteSpace(c.Char)).Select(c => c.Box).ToArray());
        for (int index = 0; index < document.PageCount; index++, number++)
        {
            token.ThrowIfCancellationRequested();
            var page = document.Pages[index];
            string label = options.Prefix + number.ToString("D" + options.DigitCount, CultureInfo.InvariantCulture) + options.Suffix;
            var (width, height) = PageStamp.VisibleSize(page);
            double size = options.FontSize, textWidth = PageStamp.Width(label, size);
            double x = options.Alignment switch
            {
                PdfPageFurnitureAlignment.Left => options.HorizontalMargin,
                PdfPageFurnitureAlignment.Center => (width - textWidth) / 2,
                _ => width - options.HorizontalMargin - textWidth,
            };
            // Helvetica reaches 0.21 em below its baseline and 0.72 em above it.
            double y = options.Edge == PdfPageFurnitureEdge.Top ? height - options.VerticalMargin - 0.72 * size : options.VerticalMargin + 0.21 * size;
            if (text is not null && text[index].Any(box => box.Left < x + textWidth && box.Right > x
                && box.Top < height - y + 0.21 * size && box.Bottom > height - y - 0.72 * size))
                throw new InvalidOperationException($"The Bates number on page {index + 1} would cover text on the page.");
            PageStamp.Append(page, label, x, y, size);
        }
        return new(FormWriter.Save(document)) { Values = new Dictionary<string, string> { [NextNumber] = number.ToString(CultureInfo.InvariantCulture) } };
    }
}

/// <summary>
/// Appends one line of text to a page in the standard Helvetica font (no font file needed; what
/// WinAnsi and Latin-1 do not share prints as "?"). The
/// position is measured as the page is shown: from the lower-left corner of its crop box after its
/// /Rotate, and the text runs upright on the screen whatever the rotation.
/// </summary>
internal static class PageStamp
{
    /// <summary>Helvetica's advance widths for the characters from space to tilde, per 1000 em.</summary>
    private static readonly short[] Widths =
    [
        278, 278, 355, 556, 556, 889, 667, 191, 333, 333, 389, 584, 278, 333, 278, 278, 556, 556, 556, 556, 556, 556, 556, 556,
        556, 556, 278, 278, 584, 584, 584, 556, 1015, 667, 667, 722, 722, 667, 611, 778, 722, 278, 500, 667, 556, 833, 722, 778,
        667, 778, 722, 667, 611, 722, 667, 944, 667, 667, 611, 278, 278, 278, 469, 556, 333, 556, 556, 500, 556, 556, 278, 556,
        556, 222, 222, 500, 222, 833, 556, 556, 556, 556, 333, 500, 278, 556, 500, 722, 500, 500, 500, 334, 260, 334, 584,
    ];

    internal static double Width(string text, double size) => text.Sum(c => c is >= ' ' and <= '~' ? Widths[c - ' '] : 556) * size / 1000;

    internal static (double Width, double Height) VisibleSize(SharpPage page)
    {
        var crop = Crop(page);
        return Rotation(page) % 180 == 0 ? (crop.Width, crop.Height) : (crop.Height, crop.Width);
    }

    internal static void Append(SharpPage page, string text, double x, double y, double size)
    {
        // (a b c d) turn the shown axes into the page's.
        var (a, b, c, d) = Rotation(page) switch
        {
            90 => (0, 1, -1, 0),
            180 => (-1, 0, 0, -1),
            270 => (0, -1, 1, 0),
            _ => (1, 0, 0, 1),
        };
        var (e, f) = ToPage(page, x, y);
        var resources = page.Resources.Elements;
        if (resources.GetDictionary("/Font") is not { } fonts) resources["/Font"] = fonts = new SharpDictionary(page.Owner);
        if (!fonts.Elements.ContainsKey("/KPStamp"))
        {
            var font = new SharpDictionary(page.Owner);
            font.Elements["/Type"] = new SharpName("/Font");
            font.Elements["/Subtype"] = new SharpName("/Type1");
            font.Elements["/BaseFont"] = new SharpName("/Helvetica");
            font.Elements["/Encoding"] = new SharpName("/WinAnsiEncoding");
            page.Owner.Internals.AddObject(font);
            fonts.Elements["/KPStamp"] = font.Reference;
        }
        var escaped = new StringBuilder();
        foreach (char ch in text) escaped.Append(ch is '(' or ')' or '\\' ? "\\" + ch : ch is (>= ' ' and <= '~') or (>= '\u00A0' and <= 'ÿ') ? ch : '?');
        // The page's own content is closed in q … Q so that the state it leaves cannot move the text.
        page.Contents.PrependContent().CreateStream("q\n"u8.ToArray());
        page.Contents.AppendContent().CreateStream(Encoding.Latin1.GetBytes(string.Create(CultureInfo.InvariantCulture,
            $"Q\nBT /KPStamp {size:0.###} Tf {a} {b} {c} {d} {e:0.###} {f:0.###} Tm ({escaped}) Tj ET\n")));
    }

    /// <summary>A point as the page is shown, in the page's own space.</summary>
    internal static (double X, double Y) ToPage(SharpPage page, double x, double y)
    {
        var crop = Crop(page);
        var (px, py) = Rotation(page) switch
        {
            90 => (crop.Width - y, x),
            180 => (crop.Width - x, crop.Height - y),
            270 => (y, crop.Height - x),
            _ => (x, y),
        };
        return (crop.X1 + px, crop.Y1 + py);
    }

    private static PdfSharp.Pdf.PdfRectangle Crop(SharpPage page) => page.EffectiveCropBoxReadOnly is { IsZero: false } crop ? crop : page.MediaBox;

    private static int Rotation(SharpPage page) => (page.Rotate % 360 + 360) % 360;
}
