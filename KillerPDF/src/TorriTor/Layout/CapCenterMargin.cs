using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace TorriTor.Layout;

/// Returns the margin given as parameter with its top increased and its bottom decreased
/// by the text's optical offset: the ink center of a capital "H" against its line center,
/// measured with <see cref="FormattedText"/>. Binds FontFamily and FontSize; returns the
/// plain margin while either doesn't resolve.
public sealed class CapCenterMargin : IMultiValueConverter
{
    public static readonly CapCenterMargin Instance = new();
    // The lifted flavor: the offset is ceiled and applied in the opposite direction.
    public static readonly CapCenterMargin Lift = new() { _sign = -1 };
    private double _sign = 1;
    private static readonly ConcurrentDictionary<string, double> Cache = new();

    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
    {
        var margin = ParseMargin(parameter as string);
        if (values.Length < 2 || values[0] is not FontFamily family || values[1] is not double size)
            return margin;
        double offset = Offset(family, size);
        // Lift rounds the offset up to a whole pixel, with a 0.05 tolerance: 1.04 becomes 2, but
        // 1.03 becomes 1.
        double shift = _sign < 0 ? -Math.Ceiling(offset - 0.05) : offset;
        return new Thickness(margin.Left, margin.Top + shift, margin.Right, margin.Bottom - shift);
    }

    /// Ink center minus line center of a capital "H" in the given family and size,
    /// cached per family and size; zero when it cannot be measured.
    public static double Offset(FontFamily family, double size)
    {
        // The round-trip "R" format keeps sizes that differ only slightly under separate keys.
        string key = Key(family) + "|" + size.ToString("R", CultureInfo.InvariantCulture);
        if (Cache.TryGetValue(key, out double cached)) return cached;
        double offset = 0;
        try
        {
            var typeface = new Typeface(family, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
            var text = new FormattedText("H", CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                typeface, size, Brushes.Black, 1.0);
            var ink = text.BuildGeometry(new Point(0, 0)).Bounds;
            if (!ink.IsEmpty) offset = (ink.Top + ink.Bottom) / 2 - text.Height / 2;
            if (double.IsNaN(offset) || double.IsInfinity(offset)) offset = 0;
        }
        catch { offset = 0; }
        // Failed measurements are cached as zero too, so a failing font is not measured again on
        // every call.
        Cache[key] = offset;
        return offset;
    }

    /// <summary>
    /// Families without a Source, built from FamilyMaps, are keyed by their maps.
    /// </summary>
    private static string Key(FontFamily family) => family.Source != null
        ? (family.BaseUri?.ToString() ?? "") + "|" + family.Source
        : string.Concat(family.FamilyMaps.Select(m =>
            m.Unicode + "=" + m.Target + "@" + m.Scale.ToString("R", CultureInfo.InvariantCulture) + ";"));

    private static Thickness ParseMargin(string? text)
    {
        // An empty or unparsable parameter falls back to a right margin of 8.
        if (string.IsNullOrEmpty(text)) return new Thickness(0, 0, 8, 0);
        try { return (Thickness)new ThicknessConverter().ConvertFromInvariantString(text); }
        catch { return new Thickness(0, 0, 8, 0); }
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
