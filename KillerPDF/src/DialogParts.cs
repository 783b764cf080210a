/*
 * Builds the WPF pieces that the modal windows assemble: glyph-only and glyph-plus-text buttons, a
 * header row, a grain-textured card that hosts a list, an empty-state hint and a footer. Each
 * builder returns a new element, and only the ListBox template is shared between calls. Styles,
 * brushes and the grain come from resource references, so a later theme swap restyles parts that
 * are already built. Label keys are looked up as string resources for display, while the raw key
 * becomes the AutomationId. DialogTitleText separately strips the brand prefix from a window
 * title.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace KillerPDF;

// Kit shared by the modal sub-windows: glyph buttons, well borders, headers and footers.
// Consumers pass their own handlers and label keys; the label key doubles as the AutomationId.
internal static class DialogParts
{
    /// <summary>
    /// Glyph-only button: the resolved label appears only as the tooltip, so the AutomationId set
    /// from the key is what names it to UI automation.
    /// </summary>
    internal static Button IconAction(string labelKey, int glyph, RoutedEventHandler click)
    {
        var button = new Button {
            Content = Glyph(glyph, 14), ToolTip = L(labelKey), Padding = new Thickness(7, 5, 7, 5), Margin = new Thickness(2, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center
        };
        // A resource reference rather than a one-time lookup, so the style applies once
        // "BareButton" is in scope and follows it if the resource is replaced.
        button.SetResourceReference(FrameworkElement.StyleProperty, "BareButton");
        AutomationProperties.SetAutomationId(button, labelKey);
        button.Click += click;
        return button;
    }

    /// <summary>
    /// Same wiring as IconAction, but the label text sits beside the glyph and is also repeated as
    /// the tooltip.
    /// </summary>
    internal static Button LabeledAction(string labelKey, int glyph, RoutedEventHandler click)
    {
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        TextBlock icon = Glyph(glyph, 14);
        // The 8px right margin separates the glyph from the text in the horizontal stack.
        icon.Margin = new Thickness(0, 0, 8, 0);
        content.Children.Add(icon);
        content.Children.Add(new TextBlock { Text = L(labelKey), VerticalAlignment = VerticalAlignment.Center });
        var button = new Button {
            Content = content,
            ToolTip = L(labelKey), Padding = new Thickness(8, 5, 10, 5), VerticalAlignment = VerticalAlignment.Center
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "BareButton");
        AutomationProperties.SetAutomationId(button, labelKey);
        button.Click += click;
        return button;
    }

    /// <summary>
    /// char.ConvertFromUtf32 yields a two-char string for code points above 0xFFFF and throws for
    /// surrogate values or anything beyond 0x10FFFF.
    /// </summary>
    internal static TextBlock Glyph(int codePoint, double size = 14) => new() {
        Text = char.ConvertFromUtf32(codePoint), FontFamily = new FontFamily("Segoe MDL2 Assets"), FontSize = size,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
    };

    // A group label with its icon buttons docked to the right.
    internal static DockPanel Header(string title, params Button[] icons)
    {
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal };
        foreach (Button i in icons) buttons.Children.Add(i);
        DockPanel.SetDock(buttons, Dock.Right);
        // The button stack is added before the label because a DockPanel gives its leftover space
        // to the last child, so the label takes whatever width the docked buttons leave.
        header.Children.Add(buttons);
        TextBlock label = UiKit.GroupLabel(title);
        label.VerticalAlignment = VerticalAlignment.Bottom;
        label.Margin = new Thickness(0, 0, 8, 4);
        header.Children.Add(label);
        return header;
    }

    // A see-through ListBox with a flat grain well behind it (the theme's GrainTileBrush/GrainOpacity)
    // inside a card Border with a shadow outside it. An optional overlay is drawn over the grain.
    internal static Grid Well(FrameworkElement content, UIElement? overlay = null)
    {
        // Swapping in the shared see-through template removes the ListBox's own chrome so the
        // grain behind it shows through.
        if (content is ListBox list) list.Template = SeeThroughList;
        if (content is Control control)
        {
            control.Background = Brushes.Transparent;
            control.BorderThickness = new Thickness(0);
            control.SetResourceReference(Control.ForegroundProperty, "TextBrush");
            // A zero padding (the Thickness default) is treated as unset and replaced by 3px; any
            // non-zero padding the caller set is kept.
            if (control.Padding == default) control.Padding = new Thickness(3);
        }
        var inner = new Grid();
        var grain = new System.Windows.Controls.Border { IsHitTestVisible = false };
        grain.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "GrainTileBrush");
        grain.SetResourceReference(UIElement.OpacityProperty, "GrainOpacity");
        // Grid children stack in add order: grain at the back, content above it, overlay on top.
        inner.Children.Add(grain);
        inner.Children.Add(content);
        // Like the grain, the overlay is hidden from hit testing so clicks and scrolling pass
        // through to the content below.
        if (overlay is not null) { overlay.IsHitTestVisible = false; inner.Children.Add(overlay); }
        var card = new System.Windows.Controls.Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = UiKit.RadCard,
            ClipToBounds = true,
            Child = inner
        };
        card.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PaneBrush");
        card.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "PaneBorderBrush");
        // Grain corners follow the card's own radius, inset by its 1px border so the grain reaches the border's edge.
        Grid panned = UiKit.PaneWithShadow(card);
        CornerRadius corner = card.CornerRadius;
        // Each corner drops by one for the 1px border and is clamped at zero: a card radius of 8
        // gives grain corners of 7, and a radius of 0 stays 0.
        grain.CornerRadius = new CornerRadius(Math.Max(0, corner.TopLeft - 1), Math.Max(0, corner.TopRight - 1), Math.Max(0, corner.BottomRight - 1), Math.Max(0, corner.BottomLeft - 1));
        return panned;
    }

    /// <summary>
    /// Built once and sealed, so it can no longer be modified, then reused by every ListBox passed
    /// to Well.
    /// </summary>
    private static readonly ControlTemplate SeeThroughList = BuildSeeThroughList();

    private static ControlTemplate BuildSeeThroughList()
    {
        // Named "Bd" so the disabled trigger's setter can target this border.
        var border = new FrameworkElementFactory(typeof(System.Windows.Controls.Border), "Bd");
        border.SetValue(System.Windows.Controls.Border.BackgroundProperty, Brushes.Transparent);
        // Padding is template-bound, so the padding Well sets on the ListBox lands inside this
        // transparent border.
        border.SetValue(System.Windows.Controls.Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var scroller = new FrameworkElementFactory(typeof(ScrollViewer));
        // A non-focusable ScrollViewer keeps keyboard focus going to the list items instead of
        // stopping on the scroller.
        scroller.SetValue(UIElement.FocusableProperty, false);
        scroller.AppendChild(new FrameworkElementFactory(typeof(ItemsPresenter)));
        border.AppendChild(scroller);
        var template = new ControlTemplate(typeof(ListBox)) { VisualTree = border };
        var disabled = new Trigger { Property = UIElement.IsEnabledProperty, Value = false };
        // A disabled list fades to half opacity through its border rather than changing colours.
        disabled.Setters.Add(new Setter(UIElement.OpacityProperty, 0.5, "Bd"));
        template.Triggers.Add(disabled);
        template.Seal();
        return template;
    }

    internal static TextBlock EmptyHint(string labelKey)
    {
        var hint = new TextBlock {
            Text = L(labelKey), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(18)
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        return hint;
    }

    /// <summary>
    /// Forwards to the two-array overload with no left-hand elements.
    /// </summary>
    internal static DockPanel Footer(params Button[] confirm) => Footer(confirm, Array.Empty<UIElement>());

    internal static DockPanel Footer(Button[] confirm, params UIElement[] left)
    {
        var footer = new DockPanel { Margin = new Thickness(0, 10, 0, 0) };
        StackPanel row = UiKit.ButtonRow(confirm);
        row.VerticalAlignment = VerticalAlignment.Center;
        row.Margin = new Thickness(12, 0, 0, 0);
        DockPanel.SetDock(row, Dock.Right);
        // The confirm row is docked right and added first, so the wrap panel, added last, fills
        // the remaining width on the left.
        footer.Children.Add(row);
        var aux = new WrapPanel { VerticalAlignment = VerticalAlignment.Center };
        foreach (UIElement element in left)
        {
            if (element is FrameworkElement f)
            {
                f.VerticalAlignment = VerticalAlignment.Center;
                // Elements with no margin get 18px right spacing; elements arriving with any
                // margin keep it.
                if (f.Margin == default) f.Margin = new Thickness(0, 0, 18, 0);
            }
            aux.Children.Add(element);
        }
        footer.Children.Add(aux);
        return footer;
    }

    /// <summary>
    /// Falls back to the key itself when there is no application, no resource under that key, or
    /// the resource is not a string.
    /// </summary>
    private static string L(string key) => Application.Current?.TryFindResource(key) as string ?? key;
}

// Returns the part of a window title after the brand name, without the " - " separator.
internal static class DialogTitleText
{
    /// <summary>
    /// Example: "KillerPDF - Merge" finds the brand at 0, slices " - Merge", Trim gives "- Merge",
    /// and dropping the dash and following space gives "Merge". Only the first case-sensitive match
    /// counts; without one the whole title is trimmed the same way.
    /// </summary>
    public static string Qualifier(string fullTitle, string brand = "KillerPDF")
    {
        int at = fullTitle.IndexOf(brand, StringComparison.Ordinal);
        return (at >= 0 ? fullTitle[(at + brand.Length)..] : fullTitle).Trim().TrimStart('-').TrimStart();
    }
}
