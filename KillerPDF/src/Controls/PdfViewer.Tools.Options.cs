using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using KillerPDF.Services;

namespace KillerPDF.Controls;

/// <summary>
/// The options bar of the chosen tool (or of the picked mark's kind): the groups the catalog's
/// bar for it holds, named by the ids its shed order knows.
/// </summary>
internal sealed partial class PdfViewer
{
    /// <summary>
    /// These are the same nine colours as the colour picker's palette, so ColorNameKey can name
    /// each one.
    /// </summary>
    private static readonly Color[] Palette =
    [
        Color.FromRgb(0xE0, 0x3C, 0x3C), Color.FromRgb(0xE8, 0x7A, 0x1E), Color.FromRgb(0xF2, 0xC0, 0x1E), Color.FromRgb(0x2E, 0xA5, 0x4C),
        Color.FromRgb(0x2E, 0x86, 0xDE), Color.FromRgb(0x8E, 0x5B, 0xD6), Color.FromRgb(0xE0, 0x4A, 0x9A), Colors.Black, Colors.White,
    ];

    private static readonly string[] FontNames = ["Arial", "Times New Roman", "Courier New", "Calibri", "Segoe UI"];

    /// <summary>The label key of a tool, as its command is named.</summary>
    internal static string ToolKey(EditTool tool) => tool switch
    {
        EditTool.Text => "Str_Annot_TextBox",
        EditTool.Highlight => "Str_Annot_Highlight",
        EditTool.Underline => "Str_Annot_Underline",
        EditTool.Strikethrough => "Str_Annot_Strikethrough",
        EditTool.Squiggly => "Str_Tool_Squiggly",
        EditTool.Draw => "Str_Annot_Drawing",
        EditTool.Line => "Str_Tool_Line",
        EditTool.Shape => "Str_Tool_Shape",
        EditTool.Measure => "Str_Tool_Measure",
        EditTool.Crop => "Str_Tool_Crop",
        _ => "Str_Lbl_Redact",
    };

    /// <summary>The bar for the chosen tool, or for the kind of the picked mark; null for none.</summary>
    internal ToolOptionsBar? OptionsBar(string moreName)
    {
        // The chosen tool wins. With no tool chosen, the first picked mark's kind decides: any
        // highlight style other than Highlight gets the Underline bar, and covers get none.
        var tool = _tool ?? _selected.FirstOrDefault() switch
        {
            TextAnnotation => EditTool.Text,
            CoverAnnotation => null,
            HighlightAnnotation { Style: HighlightStyle.Highlight } => EditTool.Highlight,
            HighlightAnnotation => EditTool.Underline,
            InkAnnotation => EditTool.Draw,
            MeasurementAnnotation => EditTool.Measure,
            _ => (EditTool?)null,
        };
        if (tool is not { } shown || ToolOptionsCatalog.BarFor(shown) is ToolOptionsBarKind.None) return null;
        var bar = new ToolOptionsBar(shown, L(ToolKey(shown)), moreName);
        switch (ToolOptionsCatalog.BarFor(shown))
        {
            case ToolOptionsBarKind.Text:
                TextGroups(bar);
                break;
            case ToolOptionsBarKind.Draw:
                DrawGroups(bar, shown);
                break;
            case ToolOptionsBarKind.Crop:
                // The callback does nothing. The box is read only when Apply is clicked.
                var all = ToolOptionsControls.Check(L("Str_Tool_AllPages"), false, L("Str_Tool_AllPages"), _ => { });
                var range = UiKit.Field(90);
                range.ToolTip = L("Str_ExportDoc_Range");
                bar.Add("pages", Row(all, range));
                bar.Add("apply", Action("Str_Crop_Apply", () => ApplyCrop(((CheckBox)all).IsChecked == true, range.Text)));
                break;
            case ToolOptionsBarKind.Redact:
                bar.Add("find", Action("Str_RedactFind_Title", () => RunCommand?.Invoke("Str_RedactFind_Title")));
                bar.Add("clear", Action("Str_Tool_ClearMarks", ClearRedactionMarks));
                break;
        }
        return bar;
    }

    private void DrawGroups(ToolOptionsBar bar, EditTool tool)
    {
        var look = Look;
        var color = tool switch { EditTool.Highlight => look.Highlight, EditTool.Draw => look.Draw, _ => look.Line };
        // The live look: the opacity slider may have changed it since the bar was built.
        bar.Add("color", Swatches(color, chosen => Relook(tool switch
        {
            EditTool.Highlight => Look with { Highlight = Color.FromArgb(Look.Highlight.A, chosen.R, chosen.G, chosen.B) },
            EditTool.Draw => Look with { Draw = chosen },
            _ => Look with { Line = chosen },
        })));
        if (tool == EditTool.Shape)
        {
            bar.Add("variants", Row(
                ToolOptionsControls.IconToggle(Glyph(0xE739), !_ellipse, L("Str_Tool_Rectangle"), () => { _ellipse = false; ToolChanged?.Invoke(); }),
                ToolOptionsControls.IconToggle(Glyph(0xEA3A), _ellipse, L("Str_Tool_Ellipse"), () => { _ellipse = true; ToolChanged?.Invoke(); })));
            bar.Add("fill", Row([ToolOptionsControls.NoFill(_shapeFill is null, L("Str_Tool_NoFill"), () => { _shapeFill = null; ToolChanged?.Invoke(); }),
                .. Palette.Select(fill => ToolOptionsControls.Swatch(fill, _shapeFill == fill, L(ToolOptionsControls.ColorNameKey(fill) ?? ""), () => { _shapeFill = fill; ToolChanged?.Invoke(); }))]));
        }
        // The eraser appears only while the highlight tool is in use, not on the bar for a picked
        // highlight.
        if (tool == EditTool.Highlight && _tool == tool)
            bar.Add("eraser", ToolOptionsControls.IconToggle(Glyph(0xE75C), _erasing, L("Str_Tool_Eraser"), () => { _erasing = !_erasing; ToolChanged?.Invoke(); }));
        if (tool == EditTool.Measure)
        {
            bar.Add("variants", Row([.. Enum.GetValues<MeasurementKind>().Select(kind => ToolOptionsControls.IconToggle(
                new TextBlock { Text = L("Str_Tool_Measure" + kind), FontSize = 11, Margin = new Thickness(4, 0, 4, 0) }, _measureKind == kind, L("Str_Tool_Measure" + kind),
                () => { _points.Clear(); _measureKind = kind; ToolChanged?.Invoke(); }))]));
            var units = new ComboBox { MinWidth = 110, Height = 22, Style = UiKit.DarkComboStyle };
            foreach (var unit in MeasurementUnits.Offered) units.Items.Add(new ComboBoxItem { Content = MeasureScaleDialog.UnitName(unit.Id), Tag = unit.Id, IsSelected = unit.Id == _measureUnit });
            // The current unit is kept unless a tagged item is selected.
            units.SelectionChanged += (_, _) => _measureUnit = (units.SelectedItem as ComboBoxItem)?.Tag as string ?? _measureUnit;
            bar.Add("units", units);
            bar.Add("scale", Action("Str_MeasureScale_Title", () => ShowScale()));
            bar.Add("report", Action("Str_MeasureReport_Title", () => RunCommand?.Invoke("Str_MeasureReport_Title")));
        }
        // The range is 16–255. For the highlight it sets the colour's alpha, otherwise the
        // Opacity.
        var slider = new Slider
        {
            Minimum = 16, Maximum = 255, Width = 90, ToolTip = L("Str_Tool_Opacity"),
            Value = tool == EditTool.Highlight ? look.Highlight.A : look.Opacity,
        };
        var gesture = new SliderGesture(slider);
        slider.ValueChanged += (_, e) =>
        {
            // A value of 127.6 gives alpha 128. The bar is not rebuilt during a drag, and
            // gesture.Starts() keeps the drag as one undo step.
            byte alpha = (byte)Math.Round(e.NewValue);
            SetLook(tool == EditTool.Highlight ? Look with { Highlight = Color.FromArgb(alpha, Look.Highlight.R, Look.Highlight.G, Look.Highlight.B) } : Look with { Opacity = alpha },
                gesture.Starts());
        };
        bar.Add("opacity", slider);
        if (tool is EditTool.Draw or EditTool.Line or EditTool.Shape or EditTool.Measure)
            bar.Add("size", Row(
                ToolOptionsControls.Step("−", L("Str_Tool_Thinner"), () => Relook(Look with { Width = Math.Max(1, Look.Width - 1) })),
                new TextBlock { Text = look.Width.ToString("0.#"), MinWidth = 22, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
                ToolOptionsControls.Step("+", L("Str_Tool_Thicker"), () => Relook(Look with { Width = Math.Min(40, Look.Width + 1) }))));
    }

    private void TextGroups(ToolOptionsBar bar)
    {
        // The style comes from the first picked text mark, else the text being edited, else the
        // tool's own style.
        var style = _selected.OfType<TextAnnotation>().FirstOrDefault() ?? _text?.Editing ?? _textStyle;
        var font = new ComboBox { MinWidth = 130, Height = 22, IsEditable = true, Text = style.FontName, Style = UiKit.DarkComboStyle };
        foreach (string name in FontNames) font.Items.Add(name);
        // A typed font name is applied on losing focus, only when it is non-empty and different.
        font.LostKeyboardFocus += (_, _) => { if (font.Text.Length > 0 && font.Text != style.FontName) SetTextStyle(text => text.FontName = font.Text); };
        font.SelectionChanged += (_, _) => { if (font.SelectedItem is string name) SetTextStyle(text => text.FontName = name); };
        bar.Add("font", font);
        bar.Add("size", Row(
            ToolOptionsControls.Step("−", L("Str_Tool_Smaller"), () => Restyle(text => text.FontSize = Math.Max(4, text.FontSize - 1))),
            new TextBlock { Text = style.FontSize.ToString("0.#"), MinWidth = 22, TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
            ToolOptionsControls.Step("+", L("Str_Tool_Larger"), () => Restyle(text => text.FontSize = Math.Min(144, text.FontSize + 1)))));
        bar.Add("style", Row(
            ToolOptionsControls.IconToggle(Glyph(0xE8DD), style.Bold, L("Str_Tool_Bold"), () => Restyle(text => text.Bold = !style.Bold)),
            ToolOptionsControls.IconToggle(Glyph(0xE8DB), style.Italic, L("Str_Tool_Italic"), () => Restyle(text => text.Italic = !style.Italic))));
        bar.Add("color", Swatches(style.GetColor(), chosen => Restyle(text => (text.ColorR, text.ColorG, text.ColorB) = (chosen.R, chosen.G, chosen.B))));
        bar.Add("fill", Row([ToolOptionsControls.NoFill(!style.HasFill, L("Str_Tool_NoFill"), () => Restyle(text => text.HasFill = false)),
            .. new[] { Colors.White, Color.FromRgb(0xFF, 0xF5, 0x9D) }.Select(fill => ToolOptionsControls.Swatch(fill, style.HasFill && style.GetFill() == fill,
                L(ToolOptionsControls.ColorNameKey(fill) ?? "Str_Color_Yellow"), () => Restyle(text => (text.HasFill, text.FillR, text.FillG, text.FillB) = (true, fill.R, fill.G, fill.B))))]));
        bar.Add("opacity", TextSlider(16, 255, style.ColorA, "Str_Tool_Opacity", (text, value) => text.ColorA = (byte)Math.Round(value)));
        bar.Add("fillopacity", TextSlider(16, 255, style.FillA, "Str_Tool_FillOpacity", (text, value) => text.FillA = (byte)Math.Round(value)));
        // Spacing is rounded to a tenth, so a value of 3.46 gives 3.5.
        bar.Add("spacing", TextSlider(-2, 20, style.LetterSpacing, "Str_Tool_LetterSpacing", (text, value) => text.LetterSpacing = Math.Round(value, 1)));
        // The slider runs from 0 to 1, and BlurSliderScale maps it to the radius and back.
        bar.Add("blur", TextSlider(0, 1, BlurSliderScale.ToSlider(style.BlurRadius), "Str_Tool_Blur", (text, value) => text.BlurRadius = BlurSliderScale.ToPoints(value)));
        bar.Add("paragraph", ToolOptionsControls.Check(L("Str_Tool_EnterCommits"), EnterMode.EnterCommits, L("Str_Tool_EnterCommits"), EnterMode.Set));
    }

    /// <summary>A slider of the text look: one undo step for its whole gesture, and the bar stays as it is.</summary>
    private Slider TextSlider(double minimum, double maximum, double value, string key, Action<TextAnnotation, double> set)
    {
        var slider = new Slider { Minimum = minimum, Maximum = maximum, Width = 90, ToolTip = L(key), Value = value };
        var gesture = new SliderGesture(slider);
        slider.ValueChanged += (_, e) => SetTextStyle(text => set(text, e.NewValue), gesture.Starts());
        return slider;
    }

    /// <summary>A text look change that also shows on the rebuilt bar.</summary>
    private void Restyle(Action<TextAnnotation> change)
    {
        SetTextStyle(change);
        ToolChanged?.Invoke();
    }

    /// <summary>A draw look change from a button: one undo step, and the bar shows it.</summary>
    private void Relook(DrawToolLook look)
    {
        SetLook(look);
        ToolChanged?.Invoke();
    }

    /// <summary>The palette, with the current colour marked, and the picker for any other.</summary>
    private FrameworkElement Swatches(Color current, Action<Color> set)
    {
        // Alpha is ignored, so a translucent highlight still marks its palette colour.
        bool Same(Color color) => color.R == current.R && color.G == current.G && color.B == current.B;
        return Row([.. Palette.Select(color => ToolOptionsControls.Swatch(color, Same(color), L(ToolOptionsControls.ColorNameKey(color) ?? ""), () => set(color))),
            ToolOptionsControls.MoreColors(L("Str_ColorPicker_Title"), () =>
            {
                // The picker starts from the current colour. Only OK calls set.
                var picker = new ColorPickerDialog(Window.GetWindow(this), current);
                if (picker.ShowDialog() == true) set(picker.SelectedColor);
            }, Palette.Any(Same) ? null : current)]);
    }

    private static StackPanel Row(params FrameworkElement[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (var item in items) row.Children.Add(item);
        return row;
    }

    private static TextBlock Glyph(int codePoint) => new()
    {
        Text = char.ConvertFromUtf32(codePoint), FontFamily = UiKit.IconFont, FontSize = 13,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>A plain bar button with a label.</summary>
    private static Button Action(string key, Action act)
    {
        var button = new Button { Content = L(key), Height = ToolOptionsControls.ControlHeight, Padding = new Thickness(8, 0, 8, 0), FontSize = 11 };
        button.SetResourceReference(StyleProperty, "BareButton");
        button.Click += (_, _) => act();
        return button;
    }
}
