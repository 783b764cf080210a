/*
 * A modal dialog that shows a page preview with a dashed line over it and returns a chosen
 * division of that page. The user drags on the preview or presses the center button to move the
 * line; the choice is kept as a fraction of the page, not as pixels. The direction radios set
 * which axis the fraction runs along, and the scope radios set which pages it applies to. Apply
 * copies the scope, sets Confirmed and closes, and the caller then reads Confirmed, Direction,
 * Position and Scope. The static PageLeftBody and PagePane build the layout around the preview.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using KillerPdf.Engine.Documents;

namespace KillerPDF
{
    // Divide window. The preview page fits 460x440 px and keeps its aspect ratio.
    // It is the biggest element of the window. The divider line is dragged with
    // the pointer or set to the middle with one click. When the division
    // direction changes, only the orientation of the line changes. The position
    // is kept.
    internal sealed class SpreadDivideDialog : Window
    {
        /// <summary>
        /// The numbers match the order of the scope radios. SelectedPages can only result when the
        /// selected-pages radio exists, which needs at least two selected pages.
        /// </summary>
        internal enum DivideScope
        {
            CurrentPage = 0,
            SelectedPages = 1,
            AllPages = 2
        }

        /// <summary>
        /// A Transparent background, unlike a null one, makes the whole canvas take mouse input, so
        /// a press anywhere on the page starts a drag.
        /// </summary>
        private readonly Canvas _overlay;
        /// <summary>
        /// The line does not take hits, so presses on the line itself still land on the overlay
        /// beneath it.
        /// </summary>
        private readonly Line _line;
        private readonly TextBlock _positionLabel;
        private readonly RadioButton _leftRight;
        private readonly RadioButton _topBottom;
        private readonly RadioButton _thisPage;
        private readonly RadioButton _selected;
        private readonly RadioButton _all;
        /// <summary>
        /// This is the fraction along the active axis. MoveLine keeps it within 0.05–0.95, and the
        /// center button sets exactly 0.5.
        /// </summary>
        private double _position = 0.5;

        internal bool Confirmed { get; private set; }
        internal PdfSpreadDivisionDirection Direction { get; private set; }
        internal double Position
        {
            get { return _position; }
        }
        internal DivideScope Scope { get; private set; }

        /// <summary>
        /// preview may be null or zero-sized, and then the box keeps the full 460x440.
        /// selectedCount decides whether the selected-pages option is shown, and pageCount only
        /// fills the all-pages label.
        /// </summary>
        internal SpreadDivideDialog(Window owner, BitmapSource preview, int selectedCount, int pageCount)
        {
            _overlay = new Canvas { Background = Brushes.Transparent, Cursor = Cursors.Cross };
            _line = new Line { StrokeThickness = 2, StrokeDashArray = new DoubleCollection { 4, 2 }, IsHitTestVisible = false };

            Title = "KillerPDF - " + L("Str_Divide_Title");
            SizeToContent = SizeToContent.WidthAndHeight;
            UseLayoutRounding = true;
            DialogFrame.Configure(this, owner, false, true);

            // The page preview is on the left and the option groups are on the right.
            // The footer with the buttons sits under the options.
            var options = new StackPanel();
            TextBlock hint = new TextBlock
            {
                Text = L("Str_Divide_Hint"),
                TextWrapping = TextWrapping.Wrap,
                FontFamily = UiKit.UiFont,
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 10)
            };
            hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            options.Children.Add(hint);

            // The page preview is at most 460x440 and keeps the aspect ratio of the page.
            const double maxWidth = 460, maxHeight = 440;
            double boxWidth = maxWidth, boxHeight = maxHeight;
            if (preview != null && preview.PixelWidth > 0 && preview.PixelHeight > 0)
            {
                // For example, a 1200x800 preview gives scale = min(0.383, 0.55) = 0.383, so the
                // box is 460 x 306.7.
                double scale = Math.Min(
                    maxWidth / preview.PixelWidth,
                    maxHeight / preview.PixelHeight);
                boxWidth = preview.PixelWidth * scale;
                boxHeight = preview.PixelHeight * scale;
            }
            // The grid has the same aspect as the preview, so Stretch.Fill on the image does not
            // distort it.
            Grid pageBack = new Grid { Width = boxWidth, Height = boxHeight };
            pageBack.Children.Add(new System.Windows.Controls.Image { Source = preview, Stretch = Stretch.Fill });
            _line.SetResourceReference(Shape.StrokeProperty, "SelectionAccent");
            _overlay.Children.Add(_line);
            // The overlay is added after the image, so it sits on top, fills the same grid and has
            // the page's size for the math in MoveLine and DrawLine.
            pageBack.Children.Add(_overlay);
            // The border belongs to the page itself, not to the pane around it.
            Border pageBox = new Border
            {
                Child = pageBack,
                BorderThickness = new Thickness(1),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(16)
            };
            pageBox.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
            // The pane gets the maximum size rather than the box size, so the pane stays the same
            // size for wide and tall pages and the page is centered inside it.
            FrameworkElement pagePane = PagePane(owner, pageBox, maxWidth, maxHeight);

            _overlay.MouseLeftButtonDown += (_, e) =>
            {
                // Capturing the mouse keeps the drag going when the pointer leaves the page;
                // MoveLine clamps those outside points.
                _overlay.CaptureMouse();
                MoveLine(e.GetPosition(_overlay));
                e.Handled = true;
            };
            _overlay.MouseMove += (_, e) =>
            {
                if (_overlay.IsMouseCaptured)
                {
                    MoveLine(e.GetPosition(_overlay));
                }
            };
            // Releasing capture ends the drag, because MouseMove only moves the line while the
            // overlay holds capture.
            _overlay.MouseLeftButtonUp += (_, _) => _overlay.ReleaseMouseCapture();
            // DrawLine reads ActualWidth/ActualHeight, which are zero until layout, so the line is
            // redrawn once the overlay has a real size.
            _overlay.SizeChanged += (_, _) => DrawLine();

            DockPanel positionRow = new DockPanel { Margin = new Thickness(0, 0, 0, 12) };
            Button centerButton = UiKit.Make(L("Str_Divide_Center"), false);
            // This sets the exact center directly, without going through MoveLine's snapping.
            centerButton.Click += (_, _) => { _position = 0.5; DrawLine(); };
            DockPanel.SetDock(centerButton, Dock.Right);
            positionRow.Children.Add(centerButton);
            _positionLabel = new TextBlock
            {
                FontFamily = UiKit.UiFont,
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center
            };
            _positionLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            positionRow.Children.Add(_positionLabel);
            options.Children.Add(positionRow);

            // Split direction: the line orientation. Switching keeps the position.
            _leftRight = UiKit.Radio(L("Str_Divide_LeftRight"));
            _topBottom = UiKit.Radio(L("Str_Divide_TopBottom"));
            _leftRight.GroupName = _topBottom.GroupName = "DivideDirection";
            _leftRight.IsChecked = true;
            // Only Direction changes here and _position stays the same. For example, a line at 0.3
            // of the width moves to 0.3 of the height.
            _leftRight.Checked += (_, _) => { Direction = PdfSpreadDivisionDirection.LeftRight; DrawLine(); };
            _topBottom.Checked += (_, _) => { Direction = PdfSpreadDivisionDirection.TopBottom; DrawLine(); };
            StackPanel directionPanel = new StackPanel { Margin = new Thickness(0, 0, 0, 8) };
            _leftRight.Margin = new Thickness(0, 0, 0, 4);
            _topBottom.Margin = new Thickness(0, 0, 0, 4);
            directionPanel.Children.Add(_leftRight);
            directionPanel.Children.Add(_topBottom);
            options.Children.Add(directionPanel);

            // Division scope: which pages get the new split line.
            _thisPage = UiKit.Radio(L("Str_Divide_ThisPage"));
            _all = UiKit.Radio(string.Format(L("Str_Divide_All"), pageCount));
            _thisPage.GroupName = _all.GroupName = "DivideScope";
            StackPanel scopePanel = new StackPanel();
            _thisPage.Margin = new Thickness(0, 0, 0, 4);
            scopePanel.Children.Add(_thisPage);
            // The selected-pages option exists and is preselected only for two or more selected
            // pages. Otherwise "this page" is the default and _selected stays null.
            if (selectedCount >= 2)
            {
                _selected = UiKit.Radio(string.Format(L("Str_Divide_Selected"), selectedCount));
                _selected.GroupName = "DivideScope";
                _selected.Margin = new Thickness(0, 0, 0, 4);
                _selected.IsChecked = true;
                scopePanel.Children.Add(_selected);
            }
            else
            {
                _thisPage.IsChecked = true;
            }
            _all.Margin = new Thickness(0, 0, 0, 4);
            scopePanel.Children.Add(_all);
            options.Children.Add(scopePanel);

            Button cancel = UiKit.Make(L("Str_Tf_Cancel"), false);
            cancel.IsCancel = true;
            cancel.Click += (_, _) => Close();
            Button apply = UiKit.Make(L("Str_Divide_Apply"), true);
            apply.IsDefault = true;
            apply.Click += (_, _) =>
            {
                // All pages wins first. Then the null-safe check on _selected, and anything else
                // falls back to the current page.
                Scope = _all.IsChecked == true
                    ? DivideScope.AllPages
                    : _selected?.IsChecked == true ? DivideScope.SelectedPages : DivideScope.CurrentPage;
                // Only Apply sets Confirmed; Cancel, Escape and the frame's close leave it false,
                // so the caller should ignore the other properties.
                Confirmed = true;
                Close();
            };

            Content = DialogFrame.Frame(
                this,
                owner,
                Title,
                Close,
                PageLeftBody(
                    pagePane,
                    options,
                    DialogParts.Footer(cancel, apply)),
                iconFolder: "Killer",
                iconName: "kp-icon.ico");
            // This first call fills the position label. The line coordinates stay at zero until
            // the overlay's SizeChanged fires.
            DrawLine();
        }

        // The page (left) - controls (right) row: the height follows the content,
        // the footer sits under the controls.
        internal static Grid PageLeftBody(FrameworkElement pagePane, FrameworkElement options, FrameworkElement footer)
        {
            // The footer is docked before options is added, so options, as the DockPanel's last
            // child, fills the space above the footer.
            DockPanel right = new DockPanel { Width = 280, Margin = new Thickness(16, 8, 0, 0) };
            DockPanel.SetDock(footer, Dock.Bottom);
            right.Children.Add(footer);
            right.Children.Add(options);
            Grid row = new Grid { Margin = new Thickness(12, 0, 20, 16) };
            // Both columns are Auto, so the row is as wide as the pane plus the 280-wide column,
            // and the window sizes to that.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.Children.Add(pagePane);
            Grid.SetColumn(right, 1);
            row.Children.Add(right);
            return row;
        }

        // The page on the content ground: BgCanvas with the owner's grain texture,
        // wrapped in a PaneBorderBrush border with a shadow.
        // The box is boxWidth + 36 by boxHeight + 36: room for the page margin and
        // the outer border around the page itself.
        internal static FrameworkElement PagePane(Window owner, FrameworkElement page, double boxWidth, double boxHeight)
        {
            // 32 is the page box's 16 margin on each side, and 4 is the page border plus this
            // border, 1 on each side. A 460 box gives a 496-wide pane.
            Border outer = new Border
            {
                BorderThickness = new Thickness(1),
                CornerRadius = UiKit.RadCard,
                Margin = new Thickness(8),
                ClipToBounds = true,
                Width = boxWidth + 32 + 4,
                Height = boxHeight + 32 + 4
            };
            outer.SetResourceReference(Border.BackgroundProperty, "BgCanvas");
            outer.SetResourceReference(Border.BorderBrushProperty, "PaneBorderBrush");

            Grid grid = new Grid();
            // The grain layer is added only when the owner is the main window and it provides a
            // texture; otherwise just the BgCanvas background shows.
            ImageSource grain = (owner as KillerPDF.Shell.MainWindow)?.GrainTextureSource;
            if (grain != null)
            {
                object opacity = Application.Current.Resources["GrainOpacity"];
                // A GrainOpacity resource that is missing or is not a double falls back to 0.05.
                double grainOpacity = opacity is double d ? d : 0.05;
                grid.Children.Add(new Border
                {
                    IsHitTestVisible = false,
                    Opacity = grainOpacity,
                    Background = new ImageBrush(grain)
                    {
                        TileMode = TileMode.Tile,
                        ViewportUnits = BrushMappingMode.Absolute,
                        Viewport = new System.Windows.Rect(0, 0, 256, 256),
                        Stretch = Stretch.None
                    }
                });
            }
            // The page is added after the grain, so it draws over the texture.
            grid.Children.Add(page);
            outer.Child = grid;
            return UiKit.PaneWithShadow(outer);
        }

        private void MoveLine(Point point)
        {
            // LeftRight divides along X, so the line is vertical and the pointer's X counts;
            // TopBottom uses Y.
            bool horizontal = Direction == PdfSpreadDivisionDirection.LeftRight;

            double extent = horizontal ? _overlay.ActualWidth : _overlay.ActualHeight;
            // Before layout the extent is zero, so the press is ignored instead of dividing by
            // zero.
            if (extent <= 0)
            {
                return;
            }

            // On a 460-wide page, X=23 gives 0.05, and X=450 gives 0.978, which is clamped to
            // 0.95.
            double pos = Math.Clamp((horizontal ? point.X : point.Y) / extent, 0.05, 0.95);
            // Positions within 1% of the middle snap to it. For example, X=232 gives 0.504, which
            // becomes 0.5.
            if (Math.Abs(pos - 0.5) < 0.01)
            {
                pos = 0.5;
            }

            _position = pos;
            DrawLine();
        }

        private void DrawLine()
        {
            double width = _overlay.ActualWidth;
            double height = _overlay.ActualHeight;
            if (Direction == PdfSpreadDivisionDirection.LeftRight)
            {
                // The line is vertical at the fraction of the width and runs the full height.
                _line.X1 = _line.X2 = width * _position;
                _line.Y1 = 0;
                _line.Y2 = height;
            }
            else
            {
                _line.Y1 = _line.Y2 = height * _position;
                _line.X1 = 0;
                _line.X2 = width;
            }
            // The label shows a percentage rounded to one decimal, so 0.3 shows as 30, through the
            // localized format string.
            _positionLabel.Text = string.Format(L("Str_Divide_Position"), Math.Round(_position * 100, 1));
        }

        private static string L(string key)
        {
            // The key itself is returned when there is no application, no such resource, or the
            // resource is not a string.
            return Application.Current?.TryFindResource(key) as string ?? key;
        }
    }
}
