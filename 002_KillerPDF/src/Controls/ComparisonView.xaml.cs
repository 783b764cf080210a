using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using KillerPDF.ViewModels;

namespace KillerPDF.Controls
{
    /// <summary>
    /// Value equality covers every field, so differing scroll offsets make two snapshots unequal.
    /// </summary>
    internal readonly record struct ComparisonViewState(
        ViewMode View,
        FitMode Fit,
        double Zoom,
        int Page,
        double HorizontalOffset,
        double VerticalOffset,
        FitMode? PreGridFit,
        double? PreGridTrueZoom);
}
