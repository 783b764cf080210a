/*
 * Defines the in-memory layout model: sections hold page geometry plus lists of blocks, and each
 * block is either a paragraph of inline items or a table. Table cells hold their own block lists,
 * so tables and paragraphs can nest inside one another. The lists are exposed without setters, so
 * code fills them in place.
 */
using System.IO.Compression;
using KillerPdf.Engine.Authoring;

namespace KillerPDF.Services;

internal sealed record OfficeLineBreak(OfficeRunStyle Style, bool Page) : OfficeInline;

internal sealed record OfficePicture(PdfImage Image, double Width, double Height) : OfficeInline;

internal sealed record OfficeField(OfficeFieldKind Kind, OfficeRunStyle Style) : OfficeInline;

/// <summary>
/// A readonly record struct, so tab stops are copied by value and compare equal when position, kind
/// and leader character all match.
/// </summary>
internal readonly record struct OfficeTabStop(
    double Position,
    OfficeTabKind Kind,
    char Leader);

internal abstract class OfficeBlock;

internal sealed class OfficeParagraph : OfficeBlock
{
    internal List<OfficeInline> Inlines { get; } = [];
    internal OfficeAlignment Alignment { get; set; }
    internal double IndentLeft { get; set; }
    internal double IndentRight { get; set; }
    internal double FirstLine { get; set; }
    internal double SpaceBefore { get; set; }
    internal double SpaceAfter { get; set; }
    /// <summary>
    /// Defaults to 1 rather than 0; it is read together with LineRule, which starts at that enum's
    /// default member.
    /// </summary>
    internal double LineValue { get; set; } = 1;
    internal OfficeLineRule LineRule { get; set; }
    internal bool PageBreakBefore { get; set; }
    internal bool ContextualSpacing { get; set; }
    internal string? StyleId { get; set; }
    internal string? Label { get; set; }
    /// <summary>
    /// A fresh paragraph's mark style is Calibri at size 11, with every flag false, the default
    /// colour, a null field and baseline position, unless a caller assigns another.
    /// </summary>
    internal OfficeRunStyle MarkStyle { get; set; } = new(
        "Calibri",
        11,
        false,
        false,
        false,
        false,
        default(OfficeColor),
        null,
        OfficeVerticalPosition.Baseline);
    internal OfficeRunStyle LabelStyle { get; set; }
    internal OfficeColor? Shading { get; set; }
    internal List<OfficeTabStop> Tabs { get; } = [];
}

internal sealed record OfficeBorder(double Width, OfficeColor Color);

internal sealed record OfficeBorderOverride(OfficeBorder Border);

/// <summary>
/// Column is a position in the table's Columns list, and Span defaults to 1, so a new cell covers
/// exactly one column.
/// </summary>
internal sealed class OfficeTableCell
{
    internal List<OfficeBlock> Blocks { get; } = [];
    internal int Column { get; set; }
    internal int Span { get; set; } = 1;
    internal OfficeColor? Shading { get; set; }
    internal bool MergedFromAbove { get; set; }
    internal bool MergesBelow { get; set; }
    internal OfficeCellAlignment VerticalAlignment { get; set; }
    /// <summary>
    /// Each side's override stays null when no override is set; wrapping the border in its own
    /// record lets an override be told apart from having none.
    /// </summary>
    internal OfficeBorderOverride? Top { get; set; }
    internal OfficeBorderOverride? Bottom { get; set; }
    internal OfficeBorderOverride? Left { get; set; }
    internal OfficeBorderOverride? Right { get; set; }
}

internal sealed class OfficeTableRow
{
    internal List<OfficeTableCell> Cells { get; } = [];
    internal bool Header { get; set; }
    internal double Height { get; set; }
    internal bool ExactHeight { get; set; }
}

internal sealed class OfficeTable : OfficeBlock
{
    internal List<double> Columns { get; } = [];
    internal List<OfficeTableRow> Rows { get; } = [];
    internal double Indent { get; set; }
    internal OfficeAlignment Alignment { get; set; }
    internal OfficeBorder? Top { get; set; }
    internal OfficeBorder? Bottom { get; set; }
    internal OfficeBorder? Left { get; set; }
    internal OfficeBorder? Right { get; set; }
    internal OfficeBorder? InsideHorizontal { get; set; }
    internal OfficeBorder? InsideVertical { get; set; }
    /// <summary>
    /// Left and right padding start at 5.4, while top and bottom padding start at 0.
    /// </summary>
    internal double PaddingLeft { get; set; } = 5.4;
    internal double PaddingRight { get; set; } = 5.4;
    internal double PaddingTop { get; set; }
    internal double PaddingBottom { get; set; }
}

internal sealed class OfficePageSetup
{
    internal double Width { get; set; } = 612;
    internal double Height { get; set; } = 792;
    internal double MarginTop { get; set; } = 72;
    internal double MarginBottom { get; set; } = 72;
    internal double MarginLeft { get; set; } = 72;
    internal double MarginRight { get; set; } = 72;
    internal double HeaderDistance { get; set; } = 36;
    internal double FooterDistance { get; set; } = 36;
    /// <summary>
    /// Clamped to at least 36: with the defaults, 612 − 72 − 72 = 468, but margins summing to 600
    /// would give 12, which becomes 36.
    /// </summary>
    internal double ContentWidth => Math.Max(36, Width - MarginLeft - MarginRight);
}

internal sealed class OfficeSection
{
    /// <summary>
    /// Each section gets its own OfficePageSetup instance by default, so changing one section's
    /// margins leaves the other sections unchanged.
    /// </summary>
    internal OfficePageSetup Page { get; set; } = new();
    internal List<OfficeBlock> Blocks { get; } = [];
    internal List<OfficeBlock>? Header { get; set; }
    internal List<OfficeBlock>? Footer { get; set; }
    internal List<OfficeBlock>? FirstHeader { get; set; }
    internal List<OfficeBlock>? FirstFooter { get; set; }
    internal bool TitlePage { get; set; }
    internal bool Continuous { get; set; }
}
