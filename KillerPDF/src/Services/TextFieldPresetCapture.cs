using System.Collections.Generic;
using System.Globalization;
using KillerPdf.Engine.Authoring;

namespace KillerPDF.Services;

/// <summary>
/// The independent decisions behind text-field presets: reading a DA string into the
/// two facts a preset keeps (size and ink), mapping border style names onto the
/// named border styles, and the name a saved preset defaults to.
/// </summary>
internal static class TextFieldPresetCapture
{
    /// <summary>
    /// The size (Tf operand, 0 meaning auto-size) and ink fill (g gray, rg color, k cmyk)
    /// of a /DA string, last occurrence winning. Components clamp to [0,1]. A garbled
    /// string keeps the defaults rather than throwing.
    /// </summary>
    internal static (double FontSize, PdfRgbColor Text) ParseDefaultAppearance(string? appearance)
    {
        static double Unit(double value) => System.Math.Clamp(value, 0, 1);

        double fontSize = 0;
        var text = new PdfRgbColor(0, 0, 0);
        // An empty or blank string gives size 0, meaning auto-size, and black ink.
        if (string.IsNullOrWhiteSpace(appearance)) return (fontSize, text);

        // The split is on whitespace only. Tokens that are not bare numbers or these operators
        // never match and are passed over.
        var tokens = appearance.Split([' ', '\t', '\r', '\n'], System.StringSplitOptions.RemoveEmptyEntries);

        // The operand `back` positions before the operator at `index`, or NaN when
        // there is none or it is not a finite number.
        double Operand(int index, int back)
        {
            // Operands are counted back from the operator. For rg, back 3 is red and back 1 is
            // blue.
            return index - back >= 0
                && double.TryParse(tokens[index - back], NumberStyles.Float, CultureInfo.InvariantCulture, out var v)
                && double.IsFinite(v)
                ? v : double.NaN;
        }

        // Every operator is scanned, so a later Tf or colour operator overrides an earlier one.
        for (int i = 0; i < tokens.Length; i++)
        {
            switch (tokens[i])
            {
                case "Tf":
                    {
                        double size = Operand(i, 1);
                        // A negative size is ignored. Zero is kept and means auto-size.
                        if (!double.IsNaN(size) && size >= 0) fontSize = size;
                        break;
                    }
                case "g":
                    {
                        double gray = Operand(i, 1);
                        // Gray fills all three channels alike. For example, "0.5 g" gives (0.5,
                        // 0.5, 0.5).
                        if (!double.IsNaN(gray)) text = new PdfRgbColor(Unit(gray), Unit(gray), Unit(gray));
                        break;
                    }
                case "rg":
                    {
                        double r = Operand(i, 3), g = Operand(i, 2), b = Operand(i, 1);
                        if (!double.IsNaN(r) && !double.IsNaN(g) && !double.IsNaN(b))
                            text = new PdfRgbColor(Unit(r), Unit(g), Unit(b));
                        break;
                    }
                case "k":
                    {
                        // Simple CMYK to RGB: "0 0 0 0.5 k" gives mid gray, and "1 0 0 0 k" gives
                        // (0, 1, 1).
                        double c = Operand(i, 4), m = Operand(i, 3), y = Operand(i, 2), k = Operand(i, 1);
                        if (!double.IsNaN(c) && !double.IsNaN(m) && !double.IsNaN(y) && !double.IsNaN(k))
                            text = new PdfRgbColor(
                                Unit((1 - c) * (1 - k)), Unit((1 - m) * (1 - k)), Unit((1 - y) * (1 - k)));
                        break;
                    }
            }
        }
        return (fontSize, text);
    }

    /// <summary>
    /// Null, "S" and any unrecognised name fall back to Solid.
    /// </summary>
    internal static PdfFormFieldBorderStyle BorderStyleFromName(string? name) => name switch
    {
        "D" => PdfFormFieldBorderStyle.Dashed,
        "B" => PdfFormFieldBorderStyle.Beveled,
        "I" => PdfFormFieldBorderStyle.Inset,
        "U" => PdfFormFieldBorderStyle.Underline,
        _ => PdfFormFieldBorderStyle.Solid,
    };

    /// <summary>
    /// The first <paramref name="pattern"/> expansion (with {0} bound to a counter from 1)
    /// not already in <paramref name="taken"/>, compared case-insensitively. A pattern
    /// without the placeholder gets " {0}" appended.
    /// </summary>
    internal static string NextName(string pattern, IEnumerable<string> taken)
    {
        // For example, the pattern "Preset" becomes "Preset {0}".
        if (!pattern.Contains("{0}", System.StringComparison.Ordinal)) pattern += " {0}";
        var existing = new HashSet<string>(taken, System.StringComparer.OrdinalIgnoreCase);
        // This ends because the taken names are finite. With "Preset 1" and "preset 2" taken, the
        // result is "Preset 3".
        for (int n = 1; ; n++)
        {
            string candidate = string.Format(CultureInfo.CurrentCulture, pattern, n);
            if (!existing.Contains(candidate)) return candidate;
        }
    }
}
