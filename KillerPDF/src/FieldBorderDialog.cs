/*
 * A modal WPF dialog for choosing a form field's border color, width in points and style, with a
 * live preview. The constructor builds the whole UI in code and seeds each control from the
 * incoming values. It wires the color picker and both combo boxes to UpdatePreview, which redraws
 * the preview grid from the current choices. BorderColor, BorderWidth and BorderStyle give the
 * current choices, and the two derived ones are read from the combo boxes each time. A width of 0
 * means no border, and then the color swatch and style list are disabled.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using KillerPdf.Engine.Authoring;

namespace KillerPDF;

// Form field border picker (color, width, style) with a live preview.
internal sealed class FieldBorderDialog : Window
{
    // Point size, 0 = no border.
    private static readonly double[] Widths = [0, 0.5, 1.0, 1.5, 2.0, 3.0, 4.0];

    /// <summary>
    /// The order here sets the style combo's item order, and the constructor finds the initial
    /// selection with Array.FindIndex on this array, so the items must be added in this same order.
    /// </summary>
    private static readonly (PdfFormFieldBorderStyle Style, string Key)[] Styles =
    [
        (PdfFormFieldBorderStyle.Solid, "Str_FieldBorder_Solid"),
        (PdfFormFieldBorderStyle.Dashed, "Str_FieldBorder_Dashed"),
        (PdfFormFieldBorderStyle.Beveled, "Str_FieldBorder_Beveled"),
        (PdfFormFieldBorderStyle.Inset, "Str_FieldBorder_Inset"),
        (PdfFormFieldBorderStyle.Underline, "Str_FieldBorder_Underline"),
    ];

    /// <summary>
    /// ToString returns Label because the items go into the ComboBox as plain objects, so this is
    /// the text the list shows.
    /// </summary>
    private sealed record WidthChoice(string Label, double Points)
    {
        public override string ToString() => Label;
    }

    private sealed record StyleChoice(string Label, PdfFormFieldBorderStyle Style)
    {
        public override string ToString() => Label;
    }

    private readonly Border _swatch;
    private readonly Button _swatchButton;
    private readonly ComboBox _width;
    private readonly ComboBox _style;
    private readonly Grid _preview;
    /// <summary>
    /// Painted behind the border in every preview redraw, so the preview shows the border over the
    /// field's fill.
    /// </summary>
    private readonly Color _fill;

    /// <summary>
    /// Starts as the incoming color, or black when that is null, and is replaced each time the
    /// color picker closes.
    /// </summary>
    internal Color BorderColor { get; private set; }

    /// <summary>
    /// Falls back to 1.0 when nothing is selected.
    /// </summary>
    internal double BorderWidth => _width.SelectedItem is WidthChoice w ? w.Points : 1.0;

    internal PdfFormFieldBorderStyle BorderStyle =>
        _style.SelectedItem is StyleChoice s ? s.Style : PdfFormFieldBorderStyle.Solid;

    internal FieldBorderDialog(Window owner, Color? color, double width, PdfFormFieldBorderStyle style, Color fill)
    {
        // A null color or a width of 0 or less counts as no border. In that case the width list
        // starts at 1.0 rather than None, and the style list starts at Solid, so a color of null
        // with width 2 opens as 1 pt Solid in black.
        bool visible = color is not null && width > 0;
        BorderColor = color ?? Colors.Black;
        _fill = fill;

        Title = "KillerPDF - " + L("Str_FieldBorder_Title");
        Width = 320;
        SizeToContent = SizeToContent.Height;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner);

        var stack = new StackPanel { Margin = new Thickness(20, 6, 20, 16) };

        _swatch = new()
        {
            Width = 44, Height = 22,
            CornerRadius = UiKit.RadControl,
            BorderBrush = UiKit.Brush("CardBorderBrush", null),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(BorderColor),
            SnapsToDevicePixels = true,
        };
        _swatchButton = new()
        {
            Content = _swatch, Cursor = System.Windows.Input.Cursors.Hand, Focusable = false,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
            Margin = new Thickness(0, 3, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            Template = new ControlTemplate(typeof(Button))
            {
                VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)),
            },
        };
        AutomationProperties.SetName(_swatchButton, L("Str_FieldBorder_Color"));
        _swatchButton.Click += (_, _) =>
        {
            var pick = new ColorPickerDialog(this, BorderColor);
            pick.ShowDialog();
            // The swatch and preview are refreshed from pick.SelectedColor once the picker closes.
            BorderColor = pick.SelectedColor;
            _swatch.Background = new SolidColorBrush(BorderColor);
            UpdatePreview();
        };

        _width = new ComboBox
        {
            Width = 120, Margin = new Thickness(0, 3, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // The shared combo style is used only when the owner can resolve it. Otherwise the default
        // ComboBox look stays.
        if (owner.TryFindResource("DarkComboBox") is Style comboStyle)
            _width.Style = comboStyle;
        double current = visible ? width : 1.0;
        // A width that is not a preset is inserted in sorted order so it can still be selected.
        // For example, 2.5 gives 0, 0.5, 1, 1.5, 2, 2.5, 3, 4 and is selected at index 5.
        var presets = Widths.ToList();
        if (!presets.Contains(current))
        {
            presets.Add(current);
            presets.Sort();
        }
        foreach (var p in presets)
        {
            // "0.##" keeps at most two decimals in the current culture, so 2.0 shows as "2" and
            // 1.5 as "1.5" in the points format string.
            string label = p == 0
                ? L("Str_FieldBorder_None")
                : string.Format(L("Str_FieldBorder_Points"), p.ToString("0.##", System.Globalization.CultureInfo.CurrentCulture));
            _width.Items.Add(new WidthChoice(label, p));
        }

        // IndexOf uses the same exact double equality as Contains, so current is always found
        // here.
        _width.SelectedIndex = presets.IndexOf(current);
        _width.SelectionChanged += (_, _) => UpdatePreview();
        AutomationProperties.SetName(_width, L("Str_FieldBorder_Width"));

        // Color and width in one row, each label over its own control.
        var pair = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        pair.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        pair.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var colorLabel = UiKit.GroupLabel(L("Str_FieldBorder_Color"));
        var widthLabel = UiKit.GroupLabel(L("Str_FieldBorder_Width"));
        Grid.SetColumn(widthLabel, 1);
        Grid.SetRow(_swatchButton, 1);
        Grid.SetRow(_width, 1);
        Grid.SetColumn(_width, 1);
        // Both the width label and the width combo are shifted 24 px right, which leaves a gap
        // between the color column and the width column.
        widthLabel.Margin = new Thickness(widthLabel.Margin.Left + 24, widthLabel.Margin.Top, widthLabel.Margin.Right, widthLabel.Margin.Bottom);
        _width.Margin = new Thickness(24, 3, 0, 0);
        pair.Children.Add(colorLabel);
        pair.Children.Add(widthLabel);
        pair.Children.Add(_swatchButton);
        pair.Children.Add(_width);
        stack.Children.Add(pair);
        stack.Children.Add(UiKit.GroupLabel(L("Str_FieldBorder_Style")));
        _style = new ComboBox { Margin = new Thickness(0, 3, 0, 12) };
        if (owner.TryFindResource("DarkComboBox") is Style darkCombo)
            _style.Style = darkCombo;
        foreach (var (s, key) in Styles)
            _style.Items.Add(new StyleChoice(L(key), s));
        // FindIndex returns -1 for a style that is not in Styles, and the check below turns that
        // into Solid at index 0.
        _style.SelectedIndex = visible
            ? Array.FindIndex(Styles, entry => entry.Style == style)
            : 0;
        if (_style.SelectedIndex < 0)
            _style.SelectedIndex = 0;
        _style.SelectionChanged += (_, _) => UpdatePreview();
        AutomationProperties.SetName(_style, L("Str_FieldBorder_Style"));
        stack.Children.Add(_style);

        stack.Children.Add(UiKit.GroupLabel(L("Str_FieldBorder_Preview")));
        _preview = new Grid { Height = 30, Margin = new Thickness(0, 3, 0, 14) };
        stack.Children.Add(_preview);

        var cancel = UiKit.Make(L("Str_Btn_Cancel"), primary: false);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => { DialogResult = false; Close(); };
        var ok = UiKit.Make(L("Str_Btn_OK"), primary: true);
        ok.IsDefault = true;
        ok.Click += (_, _) => { DialogResult = true; Close(); };
        stack.Children.Add(UiKit.ButtonRow(cancel, ok));

        // Closing through the frame's own close action counts as a cancel, the same as the Cancel
        // button.
        Content = DialogFrame.Frame(this, owner, Title, () => { DialogResult = false; Close(); }, stack);
        // This runs last because UpdatePreview reads _width, _style, _swatch and _preview, which
        // must all exist first.
        UpdatePreview();
    }

    /// <summary>
    /// Rebuilds the preview from scratch on each call. It first sets the fill layer, then adds the
    /// border shapes for the chosen style on top, in child order.
    /// </summary>
    private void UpdatePreview()
    {
        double width = BorderWidth;
        bool noBorder = width <= 0;
        _swatchButton.IsEnabled = !noBorder;
        _style.IsEnabled = !noBorder;
        _swatch.Opacity = noBorder ? 0.4 : 1;
        // With no border, the fill layer gets a 1 px card outline so the empty field is still
        // visible. With a border, the layer has no outline.
        _preview.Children.Clear();
        _preview.Children.Add(new Border
        {
            Background = new SolidColorBrush(_fill),
            BorderBrush = UiKit.Brush("CardBorderBrush", null),
            BorderThickness = new Thickness(noBorder ? 1 : 0),
        });
        if (noBorder)
            return;

        // Converts points to device-independent pixels, at 72 points and 96 pixels per inch, with
        // a minimum of 1. So 1.5 pt gives 2 px, and 0.5 pt gives 0.67 px, which is raised to 1.
        double points = Math.Max(1, width * 96.0 / 72.0);
        var brush = new SolidColorBrush(BorderColor);
        switch (BorderStyle)
        {
            case PdfFormFieldBorderStyle.Dashed:
                // WPF dash lengths are multiples of StrokeThickness, so 4 / points keeps dashes
                // about 4 px long at any width. A single value makes the dash and the gap equal;
                // at 2 px this gives 2, meaning a 4 px dash and a 4 px gap.
                _preview.Children.Add(new System.Windows.Shapes.Rectangle
                {
                    Stroke = brush,
                    StrokeThickness = points,
                    StrokeDashArray = [4.0 / points],
                    SnapsToDevicePixels = true,
                });
                break;
            case PdfFormFieldBorderStyle.Underline:
                // Only the bottom edge is drawn.
                _preview.Children.Add(new Border
                {
                    BorderBrush = brush,
                    BorderThickness = new Thickness(0, 0, 0, points),
                });
                break;
            // Solid, Beveled and Inset all draw the full outer border in the chosen color. Beveled
            // and Inset then add two inner layers on top of it.
            default:
                _preview.Children.Add(new Border
                {
                    BorderBrush = brush,
                    BorderThickness = new Thickness(points),
                });
                // Beveled is a white raised 3D look, inset is inverse gray.
                if (BorderStyle is PdfFormFieldBorderStyle.Beveled or PdfFormFieldBorderStyle.Inset)
                {
                    bool beveled = BorderStyle == PdfFormFieldBorderStyle.Beveled;
                    Color lit = beveled ? Colors.White : Color.FromRgb(0x80, 0x80, 0x80);
                    Color shaded = beveled ? Color.FromRgb(0x80, 0x80, 0x80) : Color.FromRgb(0xBF, 0xBF, 0xBF);
                    // Both inner layers sit inside the outer border by its thickness. The first
                    // draws the top and left edges in the lit color, and the second the bottom and
                    // right edges in the shaded color.
                    var inset = new Thickness(points);
                    _preview.Children.Add(new Border
                    {
                        Margin = inset,
                        BorderBrush = new SolidColorBrush(lit),
                        BorderThickness = new Thickness(points, points, 0, 0),
                    });
                    _preview.Children.Add(new Border
                    {
                        Margin = inset,
                        BorderBrush = new SolidColorBrush(shaded),
                        BorderThickness = new Thickness(0, 0, points, points),
                    });
                }

                break;
        }
    }

    /// <summary>
    /// Looks up a localized string in the application resources. If there is no application or no
    /// string resource for the key, the key itself is returned.
    /// </summary>
    private static string L(string key) => Application.Current?.TryFindResource(key) as string ?? key;
}
