using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using KillerPDF.Services;
using KillerPDF.ViewModels;
using KillerPdf.Engine.Diagnostics;
using KillerPdf.Engine.Documents;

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

    /// <summary>
    /// Two documents side by side, one before a change and one after it, over their structural
    /// comparison. The panes scroll and zoom together; the pages whose displayed sizes differ are
    /// marked in both.
    /// </summary>
    internal sealed class ComparisonView : UserControl
    {
        private ComparisonViewState? _last;
        private bool _following;

        /// <summary>The caller opened the two documents and closes them once the view is gone.</summary>
        internal ComparisonView(PdfViewer.DocumentSession before, PdfViewer.DocumentSession after)
        {
            var report = new TextBox
            {
                Text = LocalizedReports.StructuralComparison(PdfStructuralComparison.Compare(before.Parsed, after.Parsed)),
                IsReadOnly = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Height = 160,
                Margin = new Thickness(0, 6, 0, 0),
            };
            DockPanel.SetDock(report, Dock.Bottom);
            var panes = new UniformGrid { Columns = 2 };
            var sizes = Enumerable.Range(0, Math.Min(before.Pages.Count, after.Pages.Count))
                .Where(page => !SameSize(before.Pages[page], after.Pages[page])).ToHashSet();
            PdfViewer left = new(), right = new();
            foreach (var (pane, session, other) in new[] { (left, before, right), (right, after, left) })
            {
                // The whole page is marked, as a search hit covering it.
                pane.Highlights = page => sizes.Contains(page)
                    ? [(new SearchHit(page, 0, 0, session.Pages[page].Width, session.Pages[page].Height, 0, 0), false)]
                    : [];
                pane.Add(session);
                pane.StateChanged += () => Follow(pane, other);
                pane.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => Follow(pane, other)));
                panes.Children.Add(pane);
            }
            var root = new DockPanel();
            root.Children.Add(report);
            root.Children.Add(panes);
            Content = root;
        }

        private static bool SameSize(PdfPageInformation left, PdfPageInformation right) => ComparisonGeometry.SameDisplayedSize(
            left.Width * left.UserUnit, left.Height * left.UserUnit, left.Rotation,
            right.Width * right.UserUnit, right.Height * right.UserUnit, right.Rotation);

        /// <summary>
        /// Gives <paramref name="target"/> the view <paramref name="source"/> moved to. The target
        /// lays out and scrolls in its next passes, and what it reports until then is this change
        /// coming back; afterwards the source is looked at once more, for a move made meanwhile.
        /// </summary>
        private void Follow(PdfViewer source, PdfViewer target)
        {
            if (_following || source.ViewState is not { } state || state == _last) return;
            _last = state;
            _following = true;
            target.ViewState = state;
            Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
            {
                _following = false;
                Follow(source, target);
            });
        }
    }
}
