/*
 * Lists each OCR word as a row showing its scanned crop and typeset rendering. A check box chooses
 * whether the text replaces the scan, and a text box takes a corrected spelling. Each word is
 * wrapped in a Row that holds the choice and the typing while the dialog is open. Only Accept
 * copies them back onto the word objects, so Cancel, Escape or closing leaves the words as they
 * came in. Any check box change refreshes the footer count, and two link labels set every row at
 * once.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace KillerPDF.Features;

/// <summary>Applied OCR words beside their crops. Checked rows carry their
/// current system-font text on save; unchecked rows leave the scanned pixels. Each word can be
/// corrected by typing; the text layer takes the correction either way.</summary>
internal sealed class ScanTextReviewDialog : Window
{
    /// <summary>
    /// These are the sorted rows, and also the ListBox items source, so their order is the display
    /// order.
    /// </summary>
    private readonly List<Row> _rows;
    private readonly TextBlock _count;

    internal ScanTextReviewDialog(
        Window owner, IReadOnlyList<OcrController.ScanTextReviewWord> words)
    {
        Title = $"KillerPDF - {L("Str_ScanReview_Title")}";
        Width = 620;
        Height = 560;
        MinWidth = 480;
        MinHeight = 360;
        DialogFrame.Configure(this, owner, true, true);
        // Rows are ordered by ascending Match, with a NaN match sorted as if it were 1, then by
        // page index. OrderBy is stable, so words with equal match and page keep their input
        // order.
        _rows = words
            .OrderBy(word => double.IsNaN(word.Word.Match) ? 1 : word.Word.Match)
            .ThenBy(word => word.PageIndex)
            .Select(word => new Row(word))
            .ToList();
        foreach (var row in _rows)
        {
            // Only UseText raises PropertyChanged, so the count follows the check boxes and not
            // the typing.
            row.PropertyChanged += (_, _) => UpdateCount();
        }

        var hint = new TextBlock
        {
            Text = L("Str_ScanReview_Hint"),
            TextWrapping = TextWrapping.Wrap,
            FontFamily = UiKit.UiFont,
            FontSize = 12,
            Margin = new Thickness(0, 0, 0, 8)
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");

        // The header columns mirror the last three row columns: two equal star columns and the
        // typing column. The left margin stands in for the check box column.
        var header = new Grid { Margin = new Thickness(36, 0, 8, 4) };
        header.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        header.ColumnDefinitions.Add(new ColumnDefinition
        {
            Width = new GridLength(1, GridUnitType.Star)
        });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(TypedWidth) });
        var scanHeader = UiKit.GroupLabel(L("Str_ScanReview_Scan"));
        var textHeader = UiKit.GroupLabel(L("Str_ScanReview_Text"));
        var typedHeader = UiKit.GroupLabel(L("Str_ScanReview_Typed"));
        Grid.SetColumn(textHeader, 1);
        Grid.SetColumn(typedHeader, 2);
        header.Children.Add(scanHeader);
        header.Children.Add(textHeader);
        header.Children.Add(typedHeader);

        var list = new ListBox
        {
            ItemsSource = _rows,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = RowTemplate(),
            SelectionMode = SelectionMode.Single
        };
        // Recycling virtualization reuses row containers while scrolling, so only visible rows
        // build their images, which Row then caches.
        VirtualizingPanel.SetIsVirtualizing(list, true);
        VirtualizingPanel.SetVirtualizationMode(list, VirtualizationMode.Recycling);
        // Disabling horizontal scrolling limits the rows to the list's width, so the star columns
        // share that width instead of growing.
        ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);

        _count = UiKit.GroupLabel("");
        _count.VerticalAlignment = VerticalAlignment.Center;
        _count.Margin = new Thickness(0, 0, 12, 0);
        // SetAll(true) checks every row and SetAll(false) unchecks every row. Each real change
        // fires UpdateCount through the row handlers.
        var availableAll = UiKit.LinkLabel(L("Str_ScanReview_UseAvailable"), () => SetAll(true));
        availableAll.Margin = new Thickness(0, 0, 12, 0);
        var scanAll = UiKit.LinkLabel(L("Str_ScanReview_UseScan"), () => SetAll(false));
        scanAll.Margin = new Thickness(0, 0, 12, 0);
        var cancel = UiKit.Make(L("Str_Tf_Cancel"));
        cancel.IsCancel = true;
        // IsCancel also maps Escape to this button.
        cancel.Click += (_, _) => DialogResult = false;
        var apply = UiKit.Make(L("Str_ScanReview_Accept"), primary: true);
        apply.IsDefault = true;
        apply.Click += (_, _) =>
        {
            // Row values are committed only here, before setting DialogResult closes the dialog.
            foreach (var row in _rows)
            {
                row.Word.UseText = row.UseText;
                row.Word.Typed = row.Typed;
            }

            DialogResult = true;
        };
        var footer = DialogParts.Footer([cancel, apply], _count, availableAll, scanAll);

        var body = new DockPanel { Margin = new Thickness(20, 6, 20, 16) };
        DockPanel.SetDock(hint, Dock.Top);
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(footer, Dock.Bottom);
        body.Children.Add(hint);
        body.Children.Add(header);
        body.Children.Add(footer);
        body.Children.Add(DialogParts.Well(list));

        // The frame's close action sets DialogResult to false, the same result as Cancel.
        Content = DialogFrame.Frame(this, owner, 
            Title,
            () => DialogResult = false,
            body);
        // Sets the initial count, since no row has raised a change yet.
        UpdateCount();
    }

    private void SetAll(bool useText)
    {
        // Rows already in the requested state do not notify, because the UseText setter ignores
        // equal values.
        foreach (var row in _rows) { row.UseText = useText; }
    }

    private void UpdateCount() =>
        _count.Text = string.Format(
            L("Str_ScanReview_Count"), _rows.Count(row => row.UseText), _rows.Count);

    private static DataTemplate RowTemplate()
    {
        var root = new FrameworkElementFactory(typeof(Grid));
        root.SetValue(FrameworkElement.MarginProperty, new Thickness(2, 3, 2, 3));
        // A template makes only elements, not column definitions: each row's grid gets its
        // columns (check, scan, available text, typing) when it loads.
        root.AddHandler(FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
        {
            var grid = (Grid)sender;
            // Loaded can fire again for the same grid, for example when a recycled container
            // re-enters the tree. Columns are added only on the first load.
            if (grid.ColumnDefinitions.Count > 0) return;
            foreach (var width in new[] { new GridLength(28), new GridLength(1, GridUnitType.Star), new GridLength(1, GridUnitType.Star), new GridLength(TypedWidth) })
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        }));

        var useText = new FrameworkElementFactory(typeof(CheckBox));
        // The check box borrows the template UiKit builds for a check box with an empty label.
        useText.SetValue(Control.TemplateProperty, UiKit.CheckBox("").Template);
        useText.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        useText.SetValue(FrameworkElement.CursorProperty, Cursors.Hand);
        // The binding is TwoWay, so clicking the box updates Row.UseText, which then refreshes the
        // count.
        useText.SetBinding(ToggleButton.IsCheckedProperty,
            new Binding(nameof(Row.UseText)) { Mode = BindingMode.TwoWay });
        root.AppendChild(useText);
        root.AppendChild(WordImage(nameof(Row.ScanImage), 1));
        root.AppendChild(WordImage(nameof(Row.TextImage), 2));

        // The label overlays the two image columns at their bottom right, inside the 12-pixel
        // bottom margin each image frame leaves.
        var label = new FrameworkElementFactory(typeof(TextBlock));
        label.SetValue(Grid.ColumnProperty, 1);
        label.SetValue(Grid.ColumnSpanProperty, 2);
        label.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Bottom);
        label.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Right);
        label.SetValue(TextBlock.FontSizeProperty, 10d);
        label.SetValue(TextBlock.FontFamilyProperty, UiKit.MonoFont);
        label.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        label.SetBinding(TextBlock.TextProperty, new Binding(nameof(Row.Label)));
        root.AppendChild(label);

        var typed = new FrameworkElementFactory(typeof(TextBox));
        typed.SetValue(Grid.ColumnProperty, 3);
        typed.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        // The PropertyChanged trigger writes each keystroke into Row.Typed, so Accept sees the
        // latest text even if the box still has focus.
        typed.SetBinding(TextBox.TextProperty,
            new Binding(nameof(Row.Typed)) { Mode = BindingMode.TwoWay, UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged });
        // Screen readers announce the recognised word and its page for this box.
        typed.SetBinding(System.Windows.Automation.AutomationProperties.NameProperty, new Binding(nameof(Row.Label)));
        root.AppendChild(typed);

        return new DataTemplate { VisualTree = root };
    }

    private static FrameworkElementFactory WordImage(string property, int column)
    {
        var frame = new FrameworkElementFactory(typeof(Border));
        frame.SetValue(Grid.ColumnProperty, column);
        frame.SetValue(Border.BackgroundProperty, Brushes.White);
        frame.SetValue(Border.PaddingProperty, new Thickness(4, 2, 4, 2));
        frame.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 12));
        // Left alignment lines up crops of different widths at their left edge within each column.
        frame.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Left);
        var image = new FrameworkElementFactory(typeof(Image));
        // Uniform with DownOnly keeps the aspect ratio and only ever shrinks. A crop taller than
        // 44 pixels is scaled down to 44, and a smaller one stays at its own size.
        image.SetValue(Image.StretchProperty, Stretch.Uniform);
        image.SetValue(Image.StretchDirectionProperty, StretchDirection.DownOnly);
        image.SetValue(FrameworkElement.MaxHeightProperty, 44d);
        image.SetValue(RenderOptions.BitmapScalingModeProperty, BitmapScalingMode.HighQuality);
        image.SetBinding(Image.SourceProperty, new Binding(property));
        frame.AppendChild(image);
        return frame;
    }

    // The width of the column the corrections are typed in.
    private const double TypedWidth = 140;

    /// <summary>
    /// Looks up a localised string in the application resources. If the string is missing or there
    /// is no application, it falls back to the key itself.
    /// </summary>
    private static string L(string key) =>
        Application.Current?.TryFindResource(key) as string ?? key;

    private sealed class Row : INotifyPropertyChanged
    {
        private bool _useText;
        private BitmapSource? _scan;
        private BitmapSource? _text;

        /// <summary>
        /// Copies the word's current choice and correction. A word without a correction starts with
        /// its recognised text.
        /// </summary>
        public Row(OcrController.ScanTextReviewWord word)
        {
            _useText = word.UseText;
            Word = word;
            Typed = word.Typed ?? word.Word.Word.Text;
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        internal OcrController.ScanTextReviewWord Word { get; }

        public bool UseText
        {
            get => _useText;
            set
            {
                // Equal values return early, so neither the event nor the count refresh happens.
                if (_useText == value) { return; }
                _useText = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UseText)));
            }
        }

        /// <summary>The word as typed; the recognised text until it is corrected.</summary>
        public string Typed { get; set; }

        /// <summary>
        /// Each image is built on first access and cached for the row's lifetime, so recycled
        /// containers rebinding to the row reuse it.
        /// </summary>
        public BitmapSource ScanImage => _scan ??= Gray(Word.Scan, Word.Width, Word.Height);
        public BitmapSource TextImage => _text ??= Gray(Word.Typeset, Word.Width, Word.Height);
        /// <summary>
        /// The page index is zero-based but shown one-based, so index 0 reads as p. 1.
        /// </summary>
        public string Label => $"{Word.Word.Word.Text}   p. {Word.PageIndex + 1}";

        private static BitmapSource Gray(byte[] pixels, int width, int height)
        {
            // Gray8 uses one byte per pixel, so a valid buffer holds exactly width times height
            // bytes. A buffer of any other length is replaced with an all-white buffer (255) of
            // the right size.
            if (pixels.Length != width * height)
            {
                pixels = [.. Enumerable.Repeat((byte)255, width * height)];
            }

            // The stride equals the width because each row is width bytes with no padding. At 96
            // DPI, one pixel is one device-independent unit.
            var image = BitmapSource.Create(
                width, height, 96, 96, PixelFormats.Gray8, null, pixels, width);
            // Freezing makes the bitmap read-only before it is bound to an Image.
            image.Freeze();
            return image;
        }
    }
}
