using KillerPdf.Engine.Fonts;

namespace KillerPdf.Engine.Formats.Epub;

/// <summary>
/// How a book is paginated for reading: the page and its margin in CSS pixels (96 to the inch),
/// the body text size, the font its text is laid out in and, optionally, where other faces come
/// from (bold headings, the book's own family).
/// </summary>
public sealed record EpubLayoutOptions(TrueTypeFont Font)
{
    public double PageWidthCss { get; init; } = 600;

    public double PageHeightCss { get; init; } = 800;

    public double MarginCss { get; init; } = 40;

    public double FontSizeCss { get; init; } = 16;

    public Func<EpubFontFaceRequest, EpubFontFaceResult?>? FontFaceResolver { get; init; }

    /// <summary>Called with (chapters laid out, chapters in the book) after each chapter.</summary>
    public Action<int, int>? ChapterProgress { get; init; }

    /// <summary>
    /// Whether a page of this size can be laid out: within the PDF page limits, with room inside
    /// the margins for at least two em across and for the largest heading's line down.
    /// </summary>
    public static bool FitsPageLimits(double widthCss, double heightCss, double marginCss, double fontSizeCss)
        => double.IsFinite(marginCss) && double.IsFinite(fontSizeCss) && fontSizeCss > 0 && marginCss >= 0
            && EpubPdfConversionOptions.FitsPdfPageLimit(widthCss * 0.75, heightCss * 0.75)
            && widthCss - 2 * marginCss >= 2 * fontSizeCss
            && heightCss - 2 * marginCss >= EpubLayout.HeadingScale(1) * EpubLayout.LineHeight * fontSizeCss;
}

/// <summary>
/// How a book is written as a PDF: the page and margin in points, the font its text falls back
/// to, where other faces come from, and what stands in for a chapter that cannot be laid out -
/// a page with <see cref="UnavailableChapterLabel"/>, in the first of
/// <see cref="NoticeFallbackFamilies"/> the resolver finds, when failures are isolated.
/// </summary>
public sealed record EpubPdfConversionOptions(TrueTypeFont Font)
{
    /// <summary>A4.</summary>
    public double PageWidthPoints { get; init; } = 595.276;

    public double PageHeightPoints { get; init; } = 841.89;

    public double MarginPoints { get; init; } = 56.693;

    public Func<EpubFontFaceRequest, EpubFontFaceResult?>? FontFaceResolver { get; init; }

    public bool IsolateChapterFailures { get; init; }

    public IReadOnlyList<EpubFontFamily> NoticeFallbackFamilies { get; init; } = [];

    public string UnavailableChapterLabel { get; init; } = "This chapter could not be converted.";

    /// <summary>The page sizes PDF readers must support: 3 to 14,400 points a side.</summary>
    public static bool FitsPdfPageLimit(double widthPt, double heightPt)
        => widthPt is >= 3 and <= 14400 && heightPt is >= 3 and <= 14400;
}

/// <summary>A font family by name; <see cref="Bold"/> asks for its bold face.</summary>
public sealed record EpubFontFamily(string Name, bool Bold);

/// <summary>A face the layout asks for: the family the book names (or a generic one) and its style.</summary>
public sealed record EpubFontFaceRequest(string Family, bool Bold, bool Italic);

public sealed record EpubFontFaceResult(TrueTypeFont Font);
