using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace KillerPDF.Services;

/// <summary>
/// Sits a text's ink on the line's vertical middle by centering the face's capital-letter
/// band rather than the full line box - which the font's own ascent and descent make sit
/// low.
/// </summary>
internal static class TextCapCentering
{
    /// <returns>The lift, in DIPs, that puts the typeface's cap band's vertical middle on
    /// its ascent-to-descent box's vertical middle.</returns>
    internal static double Lift(FontFamily family, double fontSize)
    {
        // Zero, negative, NaN or infinite sizes give no lift, so a NaN or infinite margin never
        // reaches layout.
        if (!double.IsFinite(fontSize) || fontSize <= 0) return 0;
        double caps = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal)
            .CapsHeight;
        // Baseline, caps height and line spacing are fractions of the em, and the font size turns
        // them into DIPs. For example, baseline 0.9, caps 0.7 and spacing 1.2 at size 20 give (0.9
        // - 0.35 - 0.6) × 20 = -1.
        double lift = (family.Baseline - caps / 2 - family.LineSpacing / 2) * fontSize;
        return double.IsFinite(lift) ? lift : 0;
    }

    /// <summary>
    /// Padding built from the font size and font family: fixed left and right padding, and
    /// a top/bottom pair that shifts the text by half the cap-centering <see cref="Lift"/>.
    /// </summary>
    internal sealed class PaddingConverter : IMultiValueConverter
    {
        private readonly double left;
        private readonly double right;

        public PaddingConverter(double left, double right) { this.left = left; this.right = right; }

        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length >= 2 && values[0] is double fontSize && values[1] is FontFamily family)
            {
                double half = Lift(family, fontSize) / 2;
                // Opposite top and bottom values move the content by half the lift while the total
                // vertical padding stays zero.
                return new Thickness(left, -half, right, half);
            }
            // Missing or wrongly typed bound values give the horizontal padding only, with no
            // vertical shift.
            return new Thickness(left, 0, right, 0);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
