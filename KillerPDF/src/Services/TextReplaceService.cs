using System.Windows;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

/// <summary>
/// One drawn glyph; Bottom and Top stay NaN and SourceStart stays -1 unless the caller supplies
/// them.
/// </summary>
internal readonly struct RunChar
{
    public readonly string Value;
    public readonly int SourceStart;
    public readonly int SourceLength;
    public readonly double Left;
    public readonly double Right;
    public readonly double Bottom;
    public readonly double Top;
    public readonly int Word;
    public readonly int Line;
    public readonly int? MarkedContentId;
    public RunChar(string value, double left, double right, int word, int line,
        int? markedContentId = null,
        double bottom = double.NaN, double top = double.NaN, int sourceStart = -1,
        int sourceLength = 0)
    {
        // SourceStart and SourceLength hold the glyph's span in the page source text, which can be
        // longer than Value.
        Value = value; SourceStart = sourceStart; SourceLength = sourceLength; Left = left; Right = right;
        Bottom = bottom; Top = top; Word = word; Line = line;
        MarkedContentId = markedContentId;
    }
}
/// <summary>
/// A line is the range [Start, End) of PageTextRuns.Chars, with a bounding box and a text
/// direction.
/// </summary>
internal sealed class RunLine
{
    public int Start, Count;
    public double Top, Bottom, Left, Right;
    public bool RightToLeft;
    public PdfWritingDirection WritingDirection;
    /// <summary>
    /// Both vertical writing modes count as vertical; every other mode counts as horizontal.
    /// </summary>
    public bool Vertical => WritingDirection is PdfWritingDirection.VerticalRightOverLeft
        or PdfWritingDirection.VerticalLeftOverRight;
    public int End => Start + Count;
}
internal sealed class PageTextRuns
{
    public List<RunChar> Chars = [];
    public List<RunLine> Lines = [];
    /// <summary>
    /// These hold the page size in PDF units, kept beside the runs that are positioned on that
    /// page.
    /// </summary>
    public double PdfWidth, PdfHeight;
    public string NativeSourceText;
}
internal static class TextRunService
{
    /// <summary>
    /// One glyph's box in PDF space: along the line its own Left..Right; across it its own
    /// Bottom..Top when the producer gave them, else the line's. A vertical line advances down
    /// the page, so there Left..Right run along y and the box takes the line's width.
    /// </summary>
    internal static PdfContentBounds CharacterBounds(RunChar character, RunLine line)
    {
        if (line.Vertical)
            return new(line.Left, Math.Min(character.Left, character.Right), line.Right, Math.Max(character.Left, character.Right));
        bool given = double.IsFinite(character.Bottom) && double.IsFinite(character.Top);
        return new(character.Left, given ? character.Bottom : line.Bottom, character.Right, given ? character.Top : line.Top);
    }
}
