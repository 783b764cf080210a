/*
 * Builds the small controls of the tool Options row in code: color swatches, a custom-color picker
 * entry, a no-fill toggle, icon toggles, stepper buttons and check boxes. Each button-like factory
 * passes through Pressable, which sets the content, the 24-unit height, the tooltip, the
 * automation name and the click callback, and installs a default FaceTemplate. IconToggle and Step
 * then replace that template with a variant, so they must call Pressable first. Colors and borders
 * come from theme resource keys by reference, so a theme swap restyles controls that already
 * exist.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Automation;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;

namespace KillerPDF.Controls;

public static class ToolOptionsControls
{
    /// <summary>
    /// Freezing makes the brush unchangeable, so one instance can sit in a control tree without
    /// later edits.
    /// </summary>
    private static SolidColorBrush Frozen(System.Windows.Media.Color color)
    {
        SolidColorBrush brush = new(color);
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// The height shared by every Pressable button and the minimum height of check boxes, which
    /// keeps one row the same height.
    /// </summary>
    public const double ControlHeight = 24;

    // A color swatch: a compact toggle face like every other Options
    // control, filled with the color instead of text.
    public static FrameworkElement Swatch(
        System.Windows.Media.Color color, bool selected, string name, Action click)
    {
        // The toggle starts in the selected state, and the chip also draws the thicker primary
        // border, so both mark the current color.
        return Pressable(
            new ToggleButton { IsChecked = selected },
            Chip(Frozen(color), selected), ControlHeight, name, name, click);
    }

    // The shared palette colors resolve to their common name; any other
    // value has no name key.
    public static string? ColorNameKey(System.Windows.Media.Color color)
    {
        // Only R, G and B are compared, and alpha is ignored, so a half-transparent red (0xE0,
        // 0x3C, 0x3C, alpha 0x80) still returns "Str_Color_Red".
        return (color.R, color.G, color.B) switch
        {
            (0xE0, 0x3C, 0x3C) => "Str_Color_Red",
            (0xE8, 0x7A, 0x1E) => "Str_Color_Orange",
            (0xF2, 0xC0, 0x1E) => "Str_Color_Yellow",
            (0x2E, 0xA5, 0x4C) => "Str_Color_Green",
            (0x2E, 0x86, 0xDE) => "Str_Color_Blue",
            (0x8E, 0x5B, 0xD6) => "Str_Color_Purple",
            (0xE0, 0x4A, 0x9A) => "Str_Color_Pink",
            (0x00, 0x00, 0x00) => "Str_Color_Black",
            (0xFF, 0xFF, 0xFF) => "Str_Color_White",
            _ => null
        };
    }

    // An opaque swatch drawn as a preset button rather than a selection
    // toggle; its click does nothing by itself.
    public static ButtonBase ColorChip(
        System.Windows.Media.Color color, string name)
    {
        // Rebuilding the color with FromRgb drops its alpha, which makes the chip opaque. The cast
        // holds because Pressable returns the same button it was given.
        return (ButtonBase)Pressable(
            new Button(), Chip(Frozen(System.Windows.Media.Color.FromRgb(color.R, color.G, color.B)), true),
            ControlHeight, name, name, () => { });
    }

    // The picker entry alongside the palette swatches: a preset
    // button (never a selection), drawn as the rainbow wheel until a
    // custom color exists, then as that color stamped with the
    // wheel's corner mark.
    public static FrameworkElement MoreColors(
        string name, Action click, System.Windows.Media.Color? custom = null)
    {
        // With a custom color, the chip shows it opaque with the selected border. Without one, it
        // shows the rainbow with the plain border.
        var chip = custom.HasValue
            ? Chip(Frozen(System.Windows.Media.Color.FromRgb(custom.Value.R, custom.Value.G, custom.Value.B)), true)
            : Chip(Rainbow(), false);
        FrameworkElement face = chip;
        if (custom.HasValue)
        {
            // The polygon's points (18,7), (18,18) and (7,18) form a triangle in the lower-right
            // corner of the 18x18 chip. It is not hit-testable, so clicks pass through to the
            // button.
            face = new Grid
            {
                Width = 18,
                Height = 18,
                Children =
                {
                    chip,
                    new Polygon
                    {
                        Points = new PointCollection
                        {
                            new(18, 7), new(18, 18), new(7, 18)
                        },
                        Fill = Rainbow(),
                        IsHitTestVisible = false
                    }
                }
            };
        }

        return Pressable(new System.Windows.Controls.Button(), face, ControlHeight, name, name, click);
    }

    // A no-color toggle: white rounded square crossed by the
    // universal no-color red slash.
    public static FrameworkElement NoFill(
        bool selected, string name, Action click)
    {
        Grid face = new() { Width = 18, Height = 18 };
        face.Children.Add(Chip(System.Windows.Media.Brushes.White, selected));
        // The stroke runs from (3,15) to (15,3), lower left to upper right, inside the 18x18 face.
        face.Children.Add(new Line
        {
            X1 = 3, Y1 = 15, X2 = 15, Y2 = 3,
            Stroke = System.Windows.Media.Brushes.Red, StrokeThickness = 1.5,
            IsHitTestVisible = false
        });
        return Pressable(new ToggleButton { IsChecked = selected }, face,
                         ControlHeight, name, name, click);
    }

    // A 28x24 icon toggle: the shared toggle family's edges, wash,
    // and checked-glow verbatim, around a centered visual glyph.
    public static ToggleButton IconToggle(
        UIElement glyph, bool isChecked, string name, Action click,
        object? toolTip = null)
    {
        // Width 28 replaces the 24 that the other controls use. When no tooltip is given, the
        // automation name is used as the tooltip.
        ToggleButton button = new() { IsChecked = isChecked };
        Pressable(button, glyph, 28, name, toolTip ?? name, click);
        // This must follow Pressable, which sets the template without the checked edge. Swapped
        // around, the checked highlight would be lost.
        button.Template = FaceTemplate(typeof(ToggleButton), checkedEdge: true);
        return button;
    }

    // A centered 24x24 stepper glyph (− / +) on the outlined face.
    public static FrameworkElement Step(
        string glyph, string name, Action click)
    {
        TextBlock label = new()
        {
            Text = glyph,
            FontSize = 13,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        label.SetResourceReference(TextBlock.FontFamilyProperty, "UiFont");
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        Button button = (Button)Pressable(
            new Button(), label, ControlHeight, name, name, click);
        // Outlined gives the face a 1-unit edge. Leaving checkedEdge false keeps the IsChecked
        // trigger off, since a plain Button has no checked state.
        button.Template = FaceTemplate(typeof(Button), checkedEdge: false, outlined: true);
        return button;
    }

    // An Options check toggle: the shared indicator box beside the
    // label; when checked the box fills with the selection color and
    // shows a check mark.
    public static FrameworkElement Check(
        string label, bool isChecked, string name, Action<bool> changed,
        object? toolTip = null)
    {
        // IsChecked is set before the handlers are attached, so building the box never calls
        // changed. A CheckBox does not go through Pressable, so its height is a minimum rather
        // than fixed.
        CheckBox check = new()
        {
            IsChecked = isChecked,
            Content = label,
            MinHeight = ControlHeight,
            FontSize = 11,
            Cursor = System.Windows.Input.Cursors.Hand,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
            ToolTip = toolTip ?? name,
            Template = CheckTemplate()
        };
        check.SetResourceReference(Control.FontFamilyProperty, "UiFont");
        check.SetResourceReference(Control.ForegroundProperty, "MutedTextBrush");
        AutomationProperties.SetName(check, name);
        // These events fire on every change of IsChecked, including a change made from code. An
        // indeterminate (null) state calls neither handler.
        check.Checked += (_, _) => changed(true);
        check.Unchecked += (_, _) => changed(false);
        return check;
    }

    /// <summary>
    /// A selected chip gets a 2-unit PrimaryBrush border and an unselected one a 1-unit
    /// CardBorderBrush border. Both are resource references, so they follow theme changes.
    /// </summary>
    private static Border Chip(System.Windows.Media.Brush fill, bool selected)
    {
        Border chip = new()
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(3),
            Background = fill,
            BorderThickness = new Thickness(selected ? 2 : 1)
        };
        chip.SetResourceReference(Border.BorderBrushProperty,
                                  selected ? "PrimaryBrush" : "CardBorderBrush");
        return chip;
    }

    // Five-stop diagonal rainbow sweep.
    private static LinearGradientBrush Rainbow()
    {
        // The gradient runs from the top-left corner to the bottom-right corner. Every call makes
        // a new frozen brush, so the chip and the corner triangle each hold their own brush.
        LinearGradientBrush brush = new()
        {
            StartPoint = new System.Windows.Point(0, 0),
            EndPoint = new System.Windows.Point(1, 1)
        };
        // The stops are uneven: cyan sits at 0.70, so the span from lime to cyan is narrower than
        // the span from cyan to blue.
        brush.GradientStops.Add(new GradientStop(System.Windows.Media.Colors.Red, 0.0));
        brush.GradientStops.Add(new GradientStop(System.Windows.Media.Colors.Yellow, 0.25));
        brush.GradientStops.Add(new GradientStop(System.Windows.Media.Colors.Lime, 0.50));
        brush.GradientStops.Add(new GradientStop(System.Windows.Media.Colors.Cyan, 0.70));
        brush.GradientStops.Add(new GradientStop(System.Windows.Media.Colors.Blue, 1.0));
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// Returns the button it is given, typed as FrameworkElement, which callers cast back when they
    /// need the concrete type.
    /// </summary>
    private static FrameworkElement Pressable(ButtonBase button,
                                              UIElement face, double width,
                                              string name, object toolTip,
                                              Action click)
    {
        button.Content = face;
        button.Width = width;
        button.Height = ControlHeight;
        button.Padding = new Thickness(0);
        button.Cursor = System.Windows.Input.Cursors.Hand;
        button.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        button.ToolTip = toolTip;
        // This installs the default face without a checked edge. Callers that need another variant
        // replace the template afterwards.
        button.Template = FaceTemplate(button.GetType(), checkedEdge: false);
        AutomationProperties.SetName(button, name);
        // For a ToggleButton, WPF flips IsChecked before Click is raised, so click sees the new
        // state.
        button.Click += (_, _) => click();
        return button;
    }

    // The shared toggle face: one bordered hover surface per control,
    // washed with the row hover tint; checked-edge and outlined faces
    // carry a hairline edge, and the checked state a tinted fill with an
    // accent border. Disabled faces fade.
    private static ControlTemplate FaceTemplate(Type owner, bool checkedEdge,
                                                bool outlined = false)
    {
        // A hairline edge appears only on checked-edge or outlined faces. Plain faces get an edge
        // thickness of 0, so their chip or glyph fills the whole surface.
        var edgeThickness = checkedEdge || outlined ? 1.0 : 0.0;

        FrameworkElementFactory face = new(typeof(Border)) { Name = "face" };
        face.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        // A transparent background, rather than none, makes the whole face hit-testable, so
        // hovering anywhere on it fires IsMouseOver.
        face.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        face.SetValue(Border.BorderThicknessProperty, new Thickness(edgeThickness));
        face.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");

        // The wash sits under the content and stays invisible until the checked trigger raises its
        // opacity to 0.35. The triggers find it and "face" through these names, so renaming either
        // breaks them.
        FrameworkElementFactory wash = new(typeof(Border)) { Name = "wash" };
        wash.SetValue(Border.CornerRadiusProperty, new CornerRadius(2));
        wash.SetValue(UIElement.OpacityProperty, 0.0);
        wash.SetResourceReference(Border.BackgroundProperty, "SelectionBg");

        FrameworkElementFactory presenter = new(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                           System.Windows.HorizontalAlignment.Center);
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty,
                           System.Windows.VerticalAlignment.Center);

        FrameworkElementFactory grid = new(typeof(Grid));
        grid.AppendChild(wash);
        grid.AppendChild(presenter);
        face.AppendChild(grid);

        ControlTemplate template = new(owner) { VisualTree = face };

        // While the mouse is over the control, the face background changes from transparent to
        // RowHoverBrush. When it leaves, the background goes back to transparent.
        Trigger hover = new() { Property = UIElement.IsMouseOverProperty, Value = true };
        hover.Setters.Add(new Setter(Border.BackgroundProperty,
                                     new DynamicResourceExtension("RowHoverBrush"),
                                     "face"));
        template.Triggers.Add(hover);

        if (checkedEdge)
        {
            Trigger isChecked = new() { Property = ToggleButton.IsCheckedProperty, Value = true };
            isChecked.Setters.Add(new Setter(Border.BorderBrushProperty,
                                             new DynamicResourceExtension("SelectionAccent"),
                                             "face"));
            // A checked face thickens its edge from 1 to 1.5 and switches to the accent brush.
            // Because the checked trigger is only added with checkedEdge, the outlined Step face
            // never gets it.
            isChecked.Setters.Add(new Setter(Border.BorderThicknessProperty,
                                             new Thickness(1.5), "face"));
            isChecked.Setters.Add(new Setter(UIElement.OpacityProperty,
                                             0.35, "wash"));
            template.Triggers.Add(isChecked);
        }

        Trigger disabled = new() { Property = UIElement.IsEnabledProperty, Value = false };
        // This fades the whole face, content included, to 40 percent opacity.
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.4, "face"));
        template.Triggers.Add(disabled);

        return template;
    }

    private static ControlTemplate CheckTemplate()
    {
        FrameworkElementFactory panel = new(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty,
                       System.Windows.Controls.Orientation.Horizontal);
        // The transparent background makes the gap between the box and the label clickable, so the
        // whole row toggles the check.
        panel.SetValue(Panel.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        panel.SetValue(FrameworkElement.VerticalAlignmentProperty,
                       System.Windows.VerticalAlignment.Center);

        FrameworkElementFactory box = new(typeof(Border)) { Name = "box" };
        box.SetValue(FrameworkElement.WidthProperty, 15.0);
        box.SetValue(FrameworkElement.HeightProperty, 15.0);
        box.SetValue(Border.CornerRadiusProperty, new CornerRadius(3));
        box.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        box.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
        box.SetValue(Border.BackgroundProperty, System.Windows.Media.Brushes.Transparent);
        box.SetValue(FrameworkElement.VerticalAlignmentProperty,
                     System.Windows.VerticalAlignment.Center);
        box.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 5, 0));

        FrameworkElementFactory mark = new(typeof(TextBlock)) { Name = "mark" };
        mark.SetValue(TextBlock.TextProperty, "✓");
        mark.SetValue(TextBlock.FontSizeProperty, 10.0);
        mark.SetValue(FrameworkElement.HorizontalAlignmentProperty,
                      System.Windows.HorizontalAlignment.Center);
        mark.SetValue(FrameworkElement.VerticalAlignmentProperty,
                      System.Windows.VerticalAlignment.Center);
        // The mark stays collapsed unless IsChecked is true, so the unchecked and indeterminate
        // states look the same.
        mark.SetValue(UIElement.VisibilityProperty, Visibility.Collapsed);
        mark.SetResourceReference(TextBlock.ForegroundProperty, "SelectionFg");
        box.AppendChild(mark);

        FrameworkElementFactory presenter = new(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty,
                           System.Windows.VerticalAlignment.Center);
        panel.AppendChild(box);
        panel.AppendChild(presenter);

        ControlTemplate template = new(typeof(System.Windows.Controls.CheckBox))
        {
            VisualTree = panel
        };
        Trigger isChecked = new()
        {
            Property = ToggleButton.IsCheckedProperty,
            Value = true
        };
        isChecked.Setters.Add(new Setter(UIElement.VisibilityProperty,
                                         Visibility.Visible, "mark"));
        // When checked, the box drops its border and fills with SelectionBg, so the SelectionFg
        // mark shows on a solid square.
        isChecked.Setters.Add(new Setter(Border.BorderThicknessProperty,
                                         new Thickness(0), "box"));
        isChecked.Setters.Add(new Setter(Border.BackgroundProperty,
                                         new DynamicResourceExtension("SelectionBg"),
                                         "box"));
        template.Triggers.Add(isChecked);
        return template;
    }
}
