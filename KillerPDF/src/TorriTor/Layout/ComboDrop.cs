using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace TorriTor.Layout;

/// Opt-in top-mounted geometry for a ComboBox's open popup: an attached
/// flag that makes the ComboBox template (see App.xaml) mount its popup for
/// <c>PlacementMode="Top"</c>, plus the pair of converters that keep the
/// popup's background band-shaped by zeroing the corner radii the field's
/// own <c>ControlCornerRadius</c> would otherwise impose on it.
public static class ComboDrop
{
    public static readonly DependencyProperty OpensUpProperty = DependencyProperty.RegisterAttached(
        "OpensUp", typeof(bool), typeof(ComboDrop), new PropertyMetadata(false));

    public static bool GetOpensUp(DependencyObject target) => (bool)target.GetValue(OpensUpProperty);
    public static void SetOpensUp(DependencyObject target, bool value) => target.SetValue(OpensUpProperty, value);

    /// SquareTop zeroes the top corners of a radius, SquareBottom the bottom ones.
    public static readonly IValueConverter SquareTop = new Square(top: true);
    public static readonly IValueConverter SquareBottom = new Square(top: false);

    private sealed class Square(bool top) : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A value that is not a CornerRadius counts as all-zero radii.
            var r = value is CornerRadius c ? c : default;
            // Arguments go TopLeft, TopRight, BottomRight, BottomLeft, so only the named pair is
            // zeroed.
            return top
                ? new CornerRadius(0, 0, r.BottomRight, r.BottomLeft)
                : new CornerRadius(r.TopLeft, r.TopRight, 0, 0);
        }
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => Binding.DoNothing;
    }
}
