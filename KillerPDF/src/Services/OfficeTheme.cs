using System.Xml.Linq;

namespace KillerPDF.Services;

/// <summary>
/// The parts of a DrawingML theme that documents refer to instead of naming them: the major
/// (headings) and minor (body) fonts and the twelve scheme colours. A document without a theme
/// gets the Office defaults.
/// </summary>
internal sealed class OfficeTheme
{
    /// <summary>The clrScheme children in the order themes list them and indexes count them.</summary>
    private static readonly string[] SchemeColors =
        ["dk1", "lt1", "dk2", "lt2", "accent1", "accent2", "accent3", "accent4", "accent5", "accent6", "hlink", "folHlink"];

    /// <summary>The default Office theme's colours, in the same order.</summary>
    private static readonly OfficeColor[] DefaultColors =
    [
        new(0x00, 0x00, 0x00), new(0xFF, 0xFF, 0xFF), new(0x44, 0x54, 0x6A), new(0xE7, 0xE6, 0xE6),
        new(0x44, 0x72, 0xC4), new(0xED, 0x7D, 0x31), new(0xA5, 0xA5, 0xA5), new(0xFF, 0xC0, 0x00),
        new(0x5B, 0x9B, 0xD5), new(0x70, 0xAD, 0x47), new(0x05, 0x63, 0xC1), new(0x95, 0x4F, 0x72),
    ];

    private OfficeTheme(string majorFont, string minorFont, OfficeColor[] colors)
    {
        MajorFont = majorFont;
        MinorFont = minorFont;
        Colors = colors;
    }

    internal string MajorFont { get; }
    internal string MinorFont { get; }

    /// <summary>dk1, lt1, dk2, lt2, accent1 to accent6, hlink, folHlink.</summary>
    internal IReadOnlyList<OfficeColor> Colors { get; }

    /// <summary>
    /// Reads a theme part. A missing part, font or colour keeps the default in its place.
    /// </summary>
    internal static OfficeTheme Read(XDocument? themePart)
    {
        XElement? elements = Child(themePart?.Root, "themeElements");
        XElement? fonts = Child(elements, "fontScheme");
        XElement? scheme = Child(elements, "clrScheme");
        var colors = (OfficeColor[])DefaultColors.Clone();
        for (int i = 0; i < SchemeColors.Length; i++)
        {
            // A system colour (dk1 and lt1 usually are) carries the value it had when saved.
            XElement? value = Child(scheme, SchemeColors[i])?.Elements().FirstOrDefault();
            string? hex = value?.Name.LocalName switch
            {
                "srgbClr" => (string?)value.Attribute("val"),
                "sysClr" => (string?)value.Attribute("lastClr"),
                _ => null,
            };
            if (OfficeColor.Parse(hex) is { } color)
                colors[i] = color;
        }
        return new OfficeTheme(Typeface(fonts, "majorFont") ?? "Calibri Light", Typeface(fonts, "minorFont") ?? "Calibri", colors);
    }

    /// <summary>
    /// Applies a SpreadsheetML tint to a colour's HLS luminance: a negative tint darkens towards
    /// black by that fraction, a positive one lightens towards white.
    /// </summary>
    internal static OfficeColor Tint(OfficeColor color, double tint)
    {
        tint = Math.Clamp(tint, -1, 1);
        (double hue, double luminance, double saturation) = ToHls(color);
        luminance = tint < 0 ? luminance * (1 + tint) : luminance * (1 - tint) + tint;
        return FromHls(hue, luminance, saturation);
    }

    private static string? Typeface(XElement? fonts, string name) =>
        Child(Child(fonts, name), "latin")?.Attribute("typeface")?.Value is { Length: > 0 } typeface ? typeface : null;

    private static XElement? Child(XElement? parent, string localName) =>
        parent?.Elements().FirstOrDefault(element => element.Name.LocalName == localName);

    private static (double Hue, double Luminance, double Saturation) ToHls(OfficeColor color)
    {
        double r = color.R / 255.0, g = color.G / 255.0, b = color.B / 255.0;
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
        double luminance = (max + min) / 2, delta = max - min;
        if (delta == 0)
            return (0, luminance, 0);
        double saturation = luminance < 0.5 ? delta / (max + min) : delta / (2 - max - min);
        double hue = max == r ? (g - b) / delta : max == g ? 2 + (b - r) / delta : 4 + (r - g) / delta;
        return ((hue / 6 + 1) % 1, luminance, saturation);
    }

    private static OfficeColor FromHls(double hue, double luminance, double saturation)
    {
        if (saturation == 0)
            return new OfficeColor(Byte(luminance), Byte(luminance), Byte(luminance));
        double q = luminance < 0.5 ? luminance * (1 + saturation) : luminance + saturation - luminance * saturation;
        double p = 2 * luminance - q;
        return new OfficeColor(Byte(Channel(p, q, hue + 1 / 3.0)), Byte(Channel(p, q, hue)), Byte(Channel(p, q, hue - 1 / 3.0)));
    }

    private static double Channel(double p, double q, double t)
    {
        t = (t % 1 + 1) % 1;
        return t < 1 / 6.0 ? p + (q - p) * 6 * t : t < 0.5 ? q : t < 2 / 3.0 ? p + (q - p) * (2 / 3.0 - t) * 6 : p;
    }

    private static byte Byte(double value) => (byte)Math.Round(Math.Clamp(value, 0, 1) * 255);
}
