namespace KillerPDF.Controls;

using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

/// <summary>
/// Whether an item container sits last in its <see cref="System.Windows.Controls.ItemsControl"/>.
/// As a single binding it converts the container; as a multi-binding the first value is the
/// container and the others only make the trigger re-evaluate.
/// </summary>
public sealed class LastChildConverter : IValueConverter, IMultiValueConverter
{
    /// <summary>
    /// A null or empty array converts null, which answers false. Values after the first are never
    /// read.
    /// </summary>
    public object Convert(
        object[] values,
        Type targetType,
        object parameter,
        CultureInfo culture)
        => Convert(values is { Length: > 0 } ? values[0] : null, targetType, parameter, culture);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Null and anything that is not a DependencyObject are never last.
        if (value is not DependencyObject container)
        {
            return false;
        }

        var owner = ItemsControl.ItemsControlFromItemContainer(container);
        if (owner is null)
        {
            return false;
        }

        // A container that owner did not generate gives -1. The index >= 0 test stops it matching
        // Count - 1 when the list is empty and Count - 1 is also -1.
        var index = owner.ItemContainerGenerator.IndexFromContainer(container);
        return index >= 0 && index == owner.Items.Count - 1;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
