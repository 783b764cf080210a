using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Fonts;
using KillerPdf.Engine.Formats.Djvu;
using KillerPdf.Engine.Formats.Epub;

namespace KillerPDF.Services;

/// <summary>
/// The choices a native-to-PDF conversion decides before the engine runs: whether a destination is
/// open, whether a sheet fits the layout limits, how many points a millimetre is, and where the
/// converted file is written.
/// </summary>
internal static class NativePdfConversion
{
    // The document's own unit for a size: CSS pixels, 96 to the inch.
    private const double CssPixelsPerMillimeter = 3.7795275590551185;

    // Points, 72 to the inch.
    private const double PointsPerMillimeter = 2.834645669291339;

    // Stated, not derived: the conversion's root font size is the document's own 16, so a box measured
    // at that size is one measured in the units the engine lays text out in.
    private const double ConversionFontCssPixels = 16;

    /// <summary>
    /// True when a path names one of the open files. Comparison is on full paths, because two
    /// spellings can name one file; an open path that cannot be resolved never matches.
    /// </summary>
    internal static bool IsDestinationOpen(string path, IEnumerable<string> openPaths)
    {
        // An unresolvable destination throws here, unlike the open paths, which only fail to
        // match.
        string full = Path.GetFullPath(path);
        return openPaths.Any(other =>
        {
            if (string.IsNullOrEmpty(other))
                return false;

            try
            {
                // Comparison ignores case, matching the usual Windows file system; two paths
                // differing only in case count as one file.
                return string.Equals(Path.GetFullPath(other), full, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception fault) when (fault is ArgumentException or NotSupportedException or PathTooLongException)
            {
                return false;
            }
        });
    }

    /// <summary>
    /// Whether a document of this size fits both layout bounds: the engine's PDF page-size limits
    /// and the EPUB layout's page limits. The EPUB page travels as CSS pixels and the PDF page as
    /// points (96 CSS px to the inch against 72 points), so a page inside the PDF limits alone could
    /// still fall outside the layout's.
    /// </summary>
    internal static bool FitsLayout(double widthMm, double heightMm, double marginMm)
        => EpubPdfConversionOptions.FitsPdfPageLimit(
               MillimetersToPoints(widthMm),
               MillimetersToPoints(heightMm))
            && EpubLayoutOptions.FitsPageLimits(
                widthMm * CssPixelsPerMillimeter,
                heightMm * CssPixelsPerMillimeter,
                marginMm * CssPixelsPerMillimeter,
                ConversionFontCssPixels);

    // Millimetres as points, rounded to six decimal places.
    internal static double MillimetersToPoints(double millimeters)
        => Math.Round(millimeters * PointsPerMillimeter, 6);

    internal static EpubPdfConversionOptions EpubOptions(
        TrueTypeFont font,
        Func<EpubFontFaceRequest, EpubFontFaceResult?> faceResolver,
        double widthPoints,
        double heightPoints,
        double marginPoints,
        string unavailableChapterLabel,
        string? defaultFamily = null)
        => new(font)
        {
            PageWidthPoints = widthPoints,
            PageHeightPoints = heightPoints,
            MarginPoints = marginPoints,
            FontFaceResolver = faceResolver,
            // One chapter that refuses to lay out must not take the book's conversion down with it.
            IsolateChapterFailures = true,
            // Fallback families are named only when a default family is given.
            NoticeFallbackFamilies = defaultFamily is null
                ? []
                : NoticeFallbackFamilies(
                    defaultFamily,
                    heading: unavailableChapterLabel),
            UnavailableChapterLabel = unavailableChapterLabel,
        };

    /// <summary>
    /// The families a renderer notice may name: the family picked for the heading when it differs
    /// from the default, none when the default covers it.
    /// </summary>
    internal static IReadOnlyList<EpubFontFamily> NoticeFallbackFamilies(
        string defaultFamily,
        string heading)
    {
        // A heading the default family covers yields an empty list, so no fallback is named.
        string headingFamily = FontCoverage.PickFamily(defaultFamily, heading);
        return string.Equals(headingFamily, defaultFamily, StringComparison.OrdinalIgnoreCase)
            ? []
            : [new EpubFontFamily(headingFamily, false)];
    }

    /// <summary>
    /// Writes a DjVu document as a PDF, atomically, on this caller's thread and returns every
    /// diagnostic the engine recorded while doing it.
    /// </summary>
    internal static IReadOnlyList<DjvuDiagnostic> WriteNewDjvu(
        NativeWorkingDocument source,
        string sourcePath,
        string destination,
        CancellationToken cancellationToken = default,
        bool replaceExisting = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(source);
        // Every destination rule is checked before the engine converts, so a bad name costs no
        // conversion time.
        CheckDestination(sourcePath, destination, replaceExisting);

        List<DjvuDiagnostic> diagnostics = [];
        byte[] pdf = source.ConvertDjvuToPdf(diagnostics, cancellationToken);
        Publish(destination, pdf, replaceExisting, cancellationToken);
        return diagnostics;
    }

    /// <summary>
    /// What a conversion's finished report says about what the engine left out, in the locale's
    /// words: the pages or bookmarks it could not convert, then the pages whose text was left out
    /// or had characters replaced. Null when nothing was left out - the ordinary success message
    /// then stands.
    /// </summary>
    internal static string? DjvuConversionNote(
        IReadOnlyList<DjvuDiagnostic> notices,
        Func<string, string> loc)
    {
        ArgumentNullException.ThrowIfNull(notices);
        ArgumentNullException.ThrowIfNull(loc);

        // Pages whose text was left out, and pages whose text had characters replaced.
        SortedSet<int> dropped = [];
        SortedSet<int> replaced = [];

        List<string> lines = new(2);
        foreach (DjvuDiagnostic notice in notices)
        {
            // These codes add a headed line each; a page code may also count toward the text sets
            // below.
            if (notice.Code is "PageNotConverted" or "BookmarksNotConverted" or "BookmarkNotConverted")
            {
                string heading = notice.PageIndex is { } index
                    ? string.Format(loc("Str_Djvu_Diagnostics_Page"), index + 1)
                    : loc("Str_Djvu_Diagnostics_Document");
                lines.Add(heading + ": " + notice.Message);
            }

            // Text problems without a page are not counted, as the summaries list pages.
            if (notice.PageIndex is not { } page)
                continue;

            if (notice.Code == "TextNotConverted")
                dropped.Add(page);
            else if (notice.Code is "TextEncodingInvalid" or "TextCharactersReplaced")
                replaced.Add(page);
        }

        // A page whose text was dropped has no text at all, so it cannot also hold replaced characters.
        replaced.ExceptWith(dropped);

        if (dropped.Count > 0)
            lines.Add(string.Format(loc("Str_NativePdf_TextLeftOut"), IncompletePageLog.Describe(dropped.ToArray())));

        if (replaced.Count > 0)
            lines.Add(string.Format(loc("Str_NativePdf_TextReplaced"), IncompletePageLog.Describe(replaced.ToArray())));

        // Example: pages dropped {3} and replaced {3, 5} leave replaced {5}, so page 3 appears
        // only as text left out.
        return lines.Count > 0 ? string.Join("\n", lines) : null;
    }

    /// <summary>
    /// Writes an EPUB as a PDF on this caller's thread; nothing is written until the whole PDF
    /// exists in memory.
    /// </summary>
    internal static void WriteNewEpub(
        NativeWorkingDocument source,
        string sourcePath,
        string destination,
        EpubPdfConversionOptions options,
        CancellationToken cancellationToken = default,
        bool replaceExisting = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(options);
        CheckDestination(sourcePath, destination, replaceExisting);

        byte[] pdf = source.ConvertEpubToPdf(options, cancellationToken);
        Publish(destination, pdf, replaceExisting, cancellationToken);
    }

    private static void CheckDestination(string sourcePath, string destination, bool replaceExisting)
    {
        // Case is ignored so a destination differing from the source only in case is still
        // refused.
        if (string.Equals(
            Path.GetFullPath(sourcePath),
            Path.GetFullPath(destination),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new ArgumentException(Loc("Str_Convert_SameAsSource"));
        }

        if (!Path.GetExtension(destination).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException(Loc("Str_Convert_NeedsPdfName"));

        // This is an early, friendly refusal; a file created after the check is still met by the
        // write that follows.
        if (!replaceExisting && File.Exists(destination))
            throw new IOException(Loc("Str_Convert_DestinationExists"));
    }

    /// <summary>
    /// Outside a running WPF application, or for a missing resource, the key itself becomes the
    /// message.
    /// </summary>
    private static string Loc(string key)
        => System.Windows.Application.Current?.TryFindResource(key) as string ?? key;

    private static void Publish(
        string destination,
        byte[] pdf,
        bool replaceExisting,
        CancellationToken cancellationToken)
    {
        // Without replacement the write goes through WriteNew rather than an overwriting write, so
        // an existing file is not meant to be replaced.
        if (replaceExisting)
            AtomicFileOutput.Write(destination, pdf, cancellationToken);
        else
            AtomicFileOutput.WriteNew(destination, pdf, cancellationToken);
    }
}
