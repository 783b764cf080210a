using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace KillerPDF;

/// <summary>
/// The small controls every dialog is built from. Colours, faces and styles come from the theme
/// dictionaries by resource reference, so a theme change reaches windows that are already open.
/// </summary>
internal static class UiKit
{
    internal static FontFamily UiFont => Face("UiFont", "Segoe UI");
    internal static FontFamily MonoFont => Face("MonoFont", "Consolas");
    internal static FontFamily IconFont => Face("IconFont", "Segoe MDL2 Assets");

    internal static CornerRadius RadCard { get; } = new(8);

    /// <summary>The theme's control corner, square in the themes that draw square controls.</summary>
    internal static CornerRadius RadControl =>
        Application.Current?.TryFindResource("ControlCornerRadius") is CornerRadius radius ? radius : new CornerRadius(4);

    /// <summary>Null where no theme is loaded; callers keep the default look then.</summary>
    internal static Style? DarkComboStyle => Application.Current?.TryFindResource("DarkComboBox") as Style;

    /// <summary>
    /// A dialog button. <paramref name="primary"/> and <paramref name="accent"/> mean the same:
    /// the emphasised button of a row, drawn in the accent colour.
    /// </summary>
    internal static Button Make(string text, bool primary = false, bool accent = false)
    {
        var button = new Button { Content = text, MinWidth = 84 };
        button.SetResourceReference(FrameworkElement.StyleProperty, primary || accent ? "PrimaryButton" : "OutlineButton");
        return button;
    }

    /// <summary>NaN leaves the width to the layout.</summary>
    internal static TextBox Field(double width = double.NaN) => Styled(new TextBox { Width = width });

    internal static ComboBox Combo() => new() { Style = DarkComboStyle, MinWidth = 120 };

    internal static CheckBox CheckBox(string text) => Styled(new CheckBox { Content = text, Margin = new Thickness(0, 4, 0, 4) });

    internal static RadioButton Radio(string text) => Styled(new RadioButton { Content = text, Margin = new Thickness(0, 4, 0, 4) });

    internal static TextBlock GroupLabel(string text)
    {
        var label = new TextBlock { Text = text, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 10, 0, 4), TextWrapping = TextWrapping.Wrap };
        label.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        return label;
    }

    /// <summary>Buttons side by side at the right, in the order given.</summary>
    internal static StackPanel ButtonRow(params Button[] buttons)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
        foreach (Button button in buttons)
        {
            if (row.Children.Count > 0) button.Margin = new Thickness(8, 0, 0, 0);
            row.Children.Add(button);
        }
        return row;
    }

    /// <summary>Text that acts like a link: accent coloured and underlined, running the action on a click.</summary>
    internal static FrameworkElement LinkLabel(string text, Action click)
    {
        var link = new Hyperlink(new Run(text));
        link.SetResourceReference(TextElement.ForegroundProperty, "PrimaryBrush");
        link.Click += (_, _) => click();
        return new TextBlock(link) { VerticalAlignment = VerticalAlignment.Center };
    }

    /// <summary>The theme brush of that key, or the fallback where it has none.</summary>
    internal static Brush? Brush(string key, Brush? fallback = null) =>
        Application.Current?.TryFindResource(key) as Brush ?? fallback;

    /// <summary>
    /// Sets the content on a pane that casts a soft shadow. The shadow comes from a copy of the
    /// pane's shape behind it, so the content itself is not rendered through an effect and its
    /// text stays sharp.
    /// </summary>
    internal static Grid PaneWithShadow(FrameworkElement content)
    {
        var shadow = new Border
        {
            CornerRadius = content is Border border ? border.CornerRadius : RadCard,
            Margin = content.Margin,
            IsHitTestVisible = false,
            Effect = new DropShadowEffect { BlurRadius = 14, ShadowDepth = 2, Direction = 270, Opacity = 0.35 },
        };
        shadow.SetResourceReference(Border.BackgroundProperty, "PaneBrush");
        var pane = new Grid { Margin = new Thickness(0, 0, 0, 4) };
        pane.Children.Add(shadow);
        pane.Children.Add(content);
        return pane;
    }

    private static FontFamily Face(string key, string fallback) =>
        Application.Current?.TryFindResource(key) as FontFamily ?? new FontFamily(fallback);

    /// <summary>
    /// Takes the theme's style for the control's type at once rather than when it joins a
    /// window, so the template is there for callers that copy it (ScanTextReviewDialog).
    /// </summary>
    private static T Styled<T>(T control) where T : Control
    {
        if (Application.Current?.TryFindResource(typeof(T)) is Style style) control.Style = style;
        return control;
    }
}
