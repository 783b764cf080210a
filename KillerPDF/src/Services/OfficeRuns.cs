using System.Globalization;
using KillerPdf.Engine.Fonts;

namespace KillerPDF.Services;

/// <summary>
/// One styled run of text resolved from an Office document.
/// </summary>
internal sealed record OfficeRunStyle(
    string Family,
    double Size,
    bool Bold = false,
    bool Italic = false,
    bool Underline = false,
    bool Strike = false,
    OfficeColor Color = default,
    OfficeColor? Highlight = null,
    OfficeVerticalPosition Position = OfficeVerticalPosition.Baseline)
{
    /// <summary>Superscripts and subscripts render at 65% size, raised or
    /// lowered by fixed fractions (0.33 / −0.14 of the point size) rather
    /// than the font's own baseline metrics.</summary>
    internal double DrawSize => Position == OfficeVerticalPosition.Baseline ? Size : Size * 0.65;

    /// <summary>
    /// Positive rise lifts the run above the baseline. A 12 pt superscript is drawn at 7.8 pt and
    /// raised 3.96 pt, and a subscript is lowered 1.68 pt.
    /// </summary>
    internal double Rise => Position switch
    {
        OfficeVerticalPosition.Superscript => Size * 0.33,
        OfficeVerticalPosition.Subscript => -Size * 0.14,
        _ => 0
    };
}

/// <summary>An RGB color without System.Drawing; hex parses are lenient
/// (surrounding whitespace, or ARGB's alpha byte).</summary>
internal readonly record struct OfficeColor(byte R, byte G, byte B)
{
    /// <summary>
    /// This equals default(OfficeColor), which is also the record's default Color.
    /// </summary>
    internal static readonly OfficeColor Black = new(0, 0, 0);

    internal static OfficeColor? Parse(string? hex)
    {
        // Null or blank input yields null rather than black.
        if (string.IsNullOrWhiteSpace(hex)) return null;
        hex = hex.Trim();
        // An eight-digit value drops its leading alpha pair, so "FF336699" parses the same as
        // "336699" and alpha is ignored.
        if (hex.Length == 8) hex = hex[2..]; // AARRGGBB -> RRGGBB
        // Any other length returns null, including a leading '#', which makes six digits seven
        // characters.
        if (hex.Length != 6) return null;
        if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value)) return null;
        // The casts keep only the low eight bits of each shift, so 0x336699 gives R=0x33, G=0x66,
        // B=0x99.
        return new OfficeColor((byte)(value >> 16), (byte)(value >> 8), (byte)value);
    }
}

/// <summary>A single-line text run.</summary>
internal sealed record OfficeTextOp(
    double X, double Baseline, string Text,
    TrueTypeFont Font, double Size, OfficeColor Color) : OfficeDrawOp;

/// <summary>A filled axis-aligned rectangle.</summary>
internal sealed record OfficeRectOp(double X, double Y, double Width, double Height, OfficeColor Color) : OfficeDrawOp;

/// <summary>A straight stroke.</summary>
internal sealed record OfficeLineOp(double X1, double Y1, double X2, double Y2, double Thickness, OfficeColor Color) : OfficeDrawOp;

/// <summary>Base of the drawing operations.</summary>
internal abstract record OfficeDrawOp;
