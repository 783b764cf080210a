using System.Windows;

namespace KillerPDF.Controls;

/// <summary>The two-column body of the protect and sign dialogs: the method on the left, its options on the right.</summary>
internal static class SignDialogLayout
{
    internal const double OpeningWidth = 760;

    internal static UIElement Columns(FrameworkElement left, FrameworkElement right)
    {
        var columns = new TwoColumnPanel();
        columns.Children.Add(left);
        columns.Children.Add(right);
        return columns;
    }
}
