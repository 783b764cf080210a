using System.Windows;
using System.Windows.Threading;

namespace KillerPDF.Controls;

/// <summary>
/// The layout race the safe panels guard against: children added or removed while a panel walks
/// them in measure or arrange, which the walk reports as an InvalidOperationException ("collection
/// was modified"). The pass is dropped and a fresh one queued.
/// </summary>
internal static class LayoutRace
{
    internal static bool IsCanvasCollectionChanged(Exception e) => IsFrom(e, "System.Windows.Controls.Canvas.");

    internal static bool IsWrapPanelCollectionChanged(Exception e) => IsFrom(e, "System.Windows.Controls.WrapPanel.");

    /// <summary>Measures again once the change that interrupted the pass is done.</summary>
    internal static void QueueRelayout(UIElement element) =>
        element.Dispatcher.BeginInvoke(DispatcherPriority.Render, element.InvalidateMeasure);

    /// <summary>Thrown while the panel's own measure or arrange walked its children.</summary>
    private static bool IsFrom(Exception e, string panel) =>
        e is InvalidOperationException && e.StackTrace?.Contains(panel, StringComparison.Ordinal) == true;
}
