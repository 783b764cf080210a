/*
 * Shows a rendered page preview scaled to fit a bounded area and lets the user drag one rectangle
 * over it with the mouse. Mouse down captures the pointer and anchors the start point, each move
 * redraws the box, and mouse up hands the end point to FinishBox. FinishBox converts the box from
 * on-screen units to preview-image pixels, asks the caller's callback for a summary and enables
 * Apply only if that succeeds. Apply reads the DPI field and sets Confirmed before closing, so the
 * caller reads Region, Dpi and Confirmed after the dialog closes.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;

namespace KillerPDF
{
    /// <summary>
    /// Lets the user pick one rectangular region on a rendered page. The result must be
    /// applied to the page the preview was rendered from; nothing is mutated here.
    /// </summary>
    internal sealed class RasterizeRegionDialog : Window
    {
        /// <summary>
        /// A transparent brush, unlike a null background, makes the whole canvas hit-testable, so
        /// clicks on empty areas still start a selection.
        /// </summary>
        private readonly Canvas _overlay = new Canvas
        {
            Background = Brushes.Transparent,
            Cursor = Cursors.Cross,
        };
        /// <summary>
        /// Not hit-testable, so the box never takes mouse events away from the overlay under it.
        /// </summary>
        private readonly Rectangle _box = new Rectangle
        {
            StrokeThickness = 2,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        private readonly TextBlock _summary;
        private readonly TextBox _dpi;
        private readonly Button _apply;
        private readonly Func<Rect, string> _describe;
        private readonly int _pixelWidth;
        private readonly int _pixelHeight;
        /// <summary>
        /// Anchor corner of the current drag, already clamped to the overlay.
        /// </summary>
        private Point _start;

        /// <summary>Selected region in preview-image pixels; <see cref="Rect.Empty"/> if none.</summary>
        internal Rect Region { get; private set; } = Rect.Empty;
        /// <summary>
        /// Stays 300 unless Apply parses a value from 36 to 1200 inclusive.
        /// </summary>
        internal double Dpi { get; private set; } = 300;
        /// <summary>
        /// Set only by Apply; Cancel or any other close leaves it false.
        /// </summary>
        internal bool Confirmed { get; private set; }

        internal RasterizeRegionDialog(Window owner, BitmapSource preview, Func<Rect, string> describe)
        {
            _describe = describe;
            _pixelWidth = preview.PixelWidth;
            _pixelHeight = preview.PixelHeight;
            Title = "KillerPDF - " + L("Str_Raster_Title");
            SizeToContent = SizeToContent.WidthAndHeight;
            UseLayoutRounding = true;
            DialogFrame.Configure(this, owner, resizable: false, forceMaximizeBox: true);

            var body = new StackPanel();
            var hint = new TextBlock { Text = L("Str_Raster_Hint"), TextWrapping = TextWrapping.Wrap, FontFamily = UiKit.UiFont, FontSize = 12, Margin = new Thickness(0, 0, 0, 10) };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            body.Children.Add(hint);

            // The real page raster, drawn at a bounded size; the overlay maps 1:1 onto it.
            const double maxWidth = 460, maxHeight = 440;
            // Takes the smaller ratio so the page fits both limits with its aspect kept;
            // Math.Max(1, …) avoids dividing by zero for an empty bitmap. Example: 1224×1584 gives
            // min(460/1224, 440/1584) ≈ 0.278, so the grid is about 340×440.
            double scale = Math.Min(maxWidth / Math.Max(1, _pixelWidth), maxHeight / Math.Max(1, _pixelHeight));
            var grid = new Grid { Width = _pixelWidth * scale, Height = _pixelHeight * scale };
            grid.Children.Add(new System.Windows.Controls.Image
            {
                Source = preview,
                Stretch = Stretch.Fill, // the zoom factor is linear, so both axes are exact
            });
            _box.SetResourceReference(Shape.StrokeProperty, "SelectionAccent");
            _box.Fill = new SolidColorBrush(Color.FromArgb(40, 0, 120, 215));
            _overlay.Children.Add(_box);
            grid.Children.Add(_overlay);
            var pageFrame = new Border
            {
                Child = grid,
                BorderThickness = new Thickness(1),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new Thickness(16),
            };
            pageFrame.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
            var pageHost = SpreadDivideDialog.PagePane(owner, pageFrame, maxWidth, maxHeight);

            _overlay.MouseLeftButtonDown += (_, e) =>
            {
                _start = Clamp(e.GetPosition(_overlay));
                // Capture keeps move and up events coming when the pointer leaves the overlay,
                // which is why every position is clamped.
                _overlay.CaptureMouse();
                DrawBox(_start);
                e.Handled = true;
            };
            _overlay.MouseMove += (_, e) =>
            {
                if (_overlay.IsMouseCaptured) DrawBox(Clamp(e.GetPosition(_overlay)));
            };
            _overlay.MouseLeftButtonUp += (_, e) =>
            {
                // Ignores a release that did not start with a press on the overlay.
                if (!_overlay.IsMouseCaptured) return;
                _overlay.ReleaseMouseCapture();
                FinishBox(Clamp(e.GetPosition(_overlay)));
            };

            _summary = new TextBlock
            {
                Text = L("Str_Raster_None"), TextWrapping = TextWrapping.Wrap,
                FontFamily = UiKit.UiFont, FontSize = 12, Margin = new Thickness(0, 0, 0, 10),
                MinHeight = 32,
            };
            _summary.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            body.Children.Add(_summary);

            body.Children.Add(UiKit.GroupLabel(L("Str_ExportImg_Dpi")));
            _dpi = UiKit.Field(double.NaN);
            _dpi.Text = "300";
            _dpi.Width = 96;
            _dpi.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
            _dpi.Margin = new Thickness(0, 3, 0, 0);
            AutomationProperties.SetName(_dpi, L("Str_ExportImg_Dpi"));
            body.Children.Add(_dpi);

            var cancel = UiKit.Make(L("Str_Tf_Cancel"), false);
            cancel.IsCancel = true;
            cancel.Click += (_, _) => Close();
            _apply = UiKit.Make(L("Str_Raster_Apply"), true);
            _apply.IsDefault = true;
            _apply.IsEnabled = false;
            _apply.Click += (_, _) =>
            {
                // Empty, unparsable or out-of-range text falls back to 300 instead of blocking
                // Apply.
                Dpi = double.TryParse(_dpi.Text.Trim(), out var dpi) && dpi >= 36 && dpi <= 1200 ? dpi : 300;
                Confirmed = true;
                Close();
            };

            Content = DialogFrame.Frame(this, owner, Title, Close,
                SpreadDivideDialog.PageLeftBody(pageHost, body, DialogParts.Footer(
                    new[] { cancel, _apply })));
        }

        /// <summary>
        /// Keeps a point inside the overlay's laid-out bounds so the box cannot extend past the
        /// page image.
        /// </summary>
        private Point Clamp(Point point) => new Point(
            Math.Clamp(point.X, 0, _overlay.ActualWidth),
            Math.Clamp(point.Y, 0, _overlay.ActualHeight));

        private void DrawBox(Point end)
        {
            // Rect built from two points normalizes itself, so dragging up or left still gives a
            // positive width and height.
            var rect = new Rect(_start, end);
            Canvas.SetLeft(_box, rect.X);
            Canvas.SetTop(_box, rect.Y);
            _box.Width = rect.Width;
            _box.Height = rect.Height;
            _box.Visibility = Visibility.Visible;
        }

        private void FinishBox(Point end)
        {
            var rect = new Rect(_start, end);
            // A box under 4 units on either side counts as a plain click and clears the selection.
            // The size check also avoids dividing by a zero overlay size before layout.
            if (rect.Width < 4 || rect.Height < 4 || _overlay.ActualWidth <= 0 || _overlay.ActualHeight <= 0)
            {
                _box.Visibility = Visibility.Collapsed;
                Region = Rect.Empty;
                _summary.Text = L("Str_Raster_None");
                _apply.IsEnabled = false;
                return;
            }
            // Screen → image pixels.
            double toPixelX = _pixelWidth / _overlay.ActualWidth, toPixelY = _pixelHeight / _overlay.ActualHeight;
            Region = new Rect(rect.X * toPixelX, rect.Y * toPixelY, rect.Width * toPixelX, rect.Height * toPixelY);
            try
            {
                // If the callback throws, its message is shown instead and Apply stays disabled,
                // so a region the caller rejects cannot be confirmed.
                _summary.Text = _describe(Region);
                _apply.IsEnabled = true;
            }
            catch (Exception exception)
            {
                _summary.Text = exception.Message;
                _apply.IsEnabled = false;
            }
        }

        /// <summary>
        /// Looks up a localized string resource; with no application or no matching string
        /// resource, the key itself is returned.
        /// </summary>
        private static string L(string key) =>
            Application.Current?.TryFindResource(key) as string ?? key;
    }
}
