using Docnet.Core.Models;
using KillerPdf.Engine.Documents;

namespace KillerPdf.Engine.Rendering;

/// <summary>Finds an installed face for a font a PDF names without embedding it.</summary>
public interface IPdfFontResolver
{
    /// <summary>The font file's bytes; null when no such face is installed.</summary>
    byte[]? Resolve(string family, bool bold, bool italic);
}

/// <summary>
/// Renders the pages of one document through PDFium, at the size asked, with the diagnostics the
/// app classifies. With a font resolver, fonts the file names but does not carry are drawn in the
/// installed faces it finds.
/// </summary>
public sealed class PdfPageRenderer
{
    /// <summary>PdfRenderCompleteness counts a message with "omitted" as content left out.</summary>
    private const string PageNotLoaded = "The page could not be loaded by the renderer ({0}); its content was omitted.";

    private readonly PdfDocument _document;
    private readonly IPdfFontResolver? _fonts;
    private (byte[] Bytes, string? Password)? _source;

    public PdfPageRenderer(PdfDocument document) : this(document, null)
    {
    }

    public PdfPageRenderer(PdfDocument document, IPdfFontResolver? fonts)
    {
        ArgumentNullException.ThrowIfNull(document);
        (_document, _fonts) = (document, fonts);
    }

    /// <exception cref="NotSupportedException">The options ask for an enabled soft proof.</exception>
    /// <exception cref="InvalidOperationException">The document is still locked.</exception>
    public PdfRenderedFrame Render(int pageIndex, PdfRenderOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        if (options.Proof?.Enabled == true)
            throw new NotSupportedException("Soft proofing through a printer ICC profile is not available.");
        var (bytes, password) = Prepare(pageIndex, options);
        cancellationToken.ThrowIfCancellationRequested();
        var pixels = Pdfium.Render(bytes, password, pageIndex, options.Width, options.Height, Flags(options), out var failure);
        cancellationToken.ThrowIfCancellationRequested();
        string[] diagnostics = failure is null ? [] : [string.Format(PageNotLoaded, failure)];
        pixels ??= new byte[(long)options.Width * options.Height * 4];
        // PDFium leaves its bitmap unpremultiplied; paper is white unless it is to stay clear.
        for (int index = 0; index < pixels.Length; index += 4)
        {
            int alpha = pixels[index + 3];
            for (int channel = index; channel < index + 3; channel++)
                pixels[channel] = (byte)((pixels[channel] * alpha + (options.TransparentBackground ? 0 : 255 * (255 - alpha)) + 127) / 255);
            if (!options.TransparentBackground) pixels[index + 3] = 255;
        }
        return new PdfRenderedFrame(options.Width, options.Height, pixels, diagnostics);
    }

    /// <summary>
    /// One ink plate of a page as an opaque grey image, dark where the ink goes. A process plate
    /// (Cyan, Magenta, Yellow, Black) is read from the composite render with spot colours left out;
    /// a spot plate is the difference between renders with its tint drawn as black and as white,
    /// so what covers it knocks it out as on press.
    /// </summary>
    public PdfRenderedFrame RenderPlate(int pageIndex, string plateName, PdfRenderOptions options, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plateName);
        ArgumentNullException.ThrowIfNull(options);
        Prepare(pageIndex, options);
        var plain = options with { TransparentBackground = false, Proof = null };
        int process = Array.IndexOf(PdfSeparationPreview.ProcessPlates, plateName);
        var diagnostics = new List<string>();
        byte[] Draw(byte[]? copy)
        {
            // A rewritten copy is rendered on its own, the document (when null) by this renderer.
            var frame = (copy is null ? this : new PdfPageRenderer(PdfDocument.Open(copy), _fonts)).Render(pageIndex, plain, cancellationToken);
            diagnostics.AddRange(frame.Diagnostics.Except(diagnostics));
            return frame.Pixels.ToArray();
        }
        var output = new byte[(long)options.Width * options.Height * 4];
        if (process >= 0)
        {
            var page = Draw(RenderCopies.WithSpotColors(_document, name => PdfSeparationPreview.ProcessPlates.Contains(name) ? RenderCopies.SpotPaint.Keep : RenderCopies.SpotPaint.White));
            for (int index = 0; index < output.Length; index += 4)
            {
                // Naive RGB to CMYK: black is what the brightest channel lacks, each colour ink
                // what its own channel lacks beyond that.
                double blue = page[index] / 255.0, green = page[index + 1] / 255.0, red = page[index + 2] / 255.0;
                double black = 1 - Math.Max(red, Math.Max(green, blue));
                double ink = process == 3 ? black : black >= 1 ? 0 : (1 - black - (process == 0 ? red : process == 1 ? green : blue)) / (1 - black);
                Grey(output, index, ink);
            }
        }
        else if (RenderCopies.WithSpotColors(_document, name => name == plateName ? RenderCopies.SpotPaint.Ink : RenderCopies.SpotPaint.Keep) is { } inked)
        {
            var black = Draw(inked);
            var white = Draw(RenderCopies.WithSpotColors(_document, name => name == plateName ? RenderCopies.SpotPaint.White : RenderCopies.SpotPaint.Keep));
            for (int index = 0; index < output.Length; index += 4)
                Grey(output, index, Math.Max(white[index] - black[index], Math.Max(white[index + 1] - black[index + 1], white[index + 2] - black[index + 2])) / 255.0);
        }
        else
        {
            // The document has no such colourant: the plate carries no ink.
            Array.Fill(output, (byte)255);
        }
        return new PdfRenderedFrame(options.Width, options.Height, output, diagnostics);
    }

    private static void Grey(byte[] output, int index, double ink)
    {
        byte value = (byte)Math.Round(255 * (1 - Math.Clamp(ink, 0, 1)));
        (output[index], output[index + 1], output[index + 2], output[index + 3]) = (value, value, value, 255);
    }

    /// <summary>Checks the request and returns what PDFium is to read: the document, or its copy
    /// with installed faces for the fonts it only names.</summary>
    private (byte[] Bytes, string? Password) Prepare(int pageIndex, PdfRenderOptions options)
    {
        int pages = _document.Sharp.PageCount;
        ArgumentOutOfRangeException.ThrowIfNegative(pageIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(pageIndex, pages);
        if (options.Width <= 0 || options.Height <= 0 || (long)options.Width * options.Height * 4 > options.MaximumBytes)
            throw new ArgumentOutOfRangeException(nameof(options), "The render size must be positive and within its memory limit.");
        return _source ??= _fonts is not null && RenderCopies.WithInstalledFonts(_document, _fonts) is { } copy
            ? (copy, null)
            : (_document.Source, _document.Password);
    }

    private static RenderFlags Flags(PdfRenderOptions options)
        => (options.RenderAnnotations ? RenderFlags.RenderAnnotations : 0)
            | (options.Antialiasing ? 0 : RenderFlags.DisableTextAntialiasing | RenderFlags.DisableImageAntialiasing | RenderFlags.DisablePathAntialiasing);
}
