using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace KillerPDF.Controls;

/// <summary>
/// The shell shared by Preview and Print: a preview that fills the window, with the options in a 456-wide
/// card and the footer buttons pinned at its bottom. Fonts and brushes come from the application's theme
/// resources.
/// </summary>
internal static class PageWindowLayout
{
    public const double OptionsWidth = 424 + 32;
    public const double NarrowOptionsWidth = 288;
    public const double ColumnWidth = 206;
    public const double NarrowColumnWidth = NarrowOptionsWidth - 32;
    public const double ColumnGap = 12;
    public const double OptionsInset = 16;
    public const double PageMargin = 16;
    // Control metrics: field heights and the section header's height and margins.
    public const double ControlHeight = 24;
    public const double HeaderHeight = 22;
    public const double HeaderTopMargin = 4;
    public const double HeaderBottomMargin = 2;
    public const double RowGap = 6;
    public const double OptionsLift = 10;
    public const string OptionsScrollerName = "PageWindowOptions";
    private const string HeaderRowTag = "PageWindowHeaderRow";

    // A side that already matches the area within 1.5 units is grown to overlap it by one unit; the larger
    // of the two factors scales both sides, so the image keeps its proportions.
    public static (double Width, double Height) PrintedImageBox(
        double width, double height, double areaWidth, double areaHeight)
    {
        var scale = 0.0;
        // For example, width 99 against an area of 100 gives 101/99, so the box becomes 101 wide
        // and the height is scaled by the same factor. A side more than 1.5 away, or not positive,
        // contributes nothing.
        if (width > 0 && Math.Abs(width - areaWidth) <= 1.5) scale = Math.Max(scale, (areaWidth + 1) / width);
        if (height > 0 && Math.Abs(height - areaHeight) <= 1.5) scale = Math.Max(scale, (areaHeight + 1) / height);
        // When neither side is within 1.5 units, the size is returned unchanged.
        return scale > 0 ? (width * scale, height * scale) : (width, height);
    }

    /// <summary>
    /// Only a second page exactly one after the first uses the plain pair label; any other pair,
    /// including the same page twice, uses the "and" form.
    /// </summary>
    public static string PrintPagePairLabelKey(int firstPage, int secondPage) =>
        secondPage != firstPage + 1 ? "Str_Print_PagesAndOf" : "Str_PagesOf";

    /// <summary>
    /// Two columns give 206×2 + 12 = 424, which is OptionsWidth less its 32 units of inset. One
    /// column gives 288 − 32 = 256.
    /// </summary>
    public static double ContentWidth(int columns) => columns >= 2 ? ColumnWidth * 2 + ColumnGap : NarrowColumnWidth;

    // Theme resources are looked up untyped; falling back to a transparent brush keeps a missing or
    // non-brush value from reaching the drawing site.
    public static Brush ThemeBrush(object resource) => resource as Brush ?? Brushes.Transparent;

    // A solid brush gives its colour, a gradient its first stop; anything else yields the fallback.
    public static Color ThemeColor(object resource, Color fallback) => resource switch
    {
        SolidColorBrush solid => solid.Color,
        GradientBrush { GradientStops.Count: > 0 } gradient => gradient.GradientStops[0].Color,
        _ => fallback,
    };

    // Scales the drawn page by the factor that fits the original page into the frame less its margins,
    // then shrinks it further only if the drawn page would still overflow.
    public static Size FitPage(Size frame, Size originalPage, Size drawnPage)
    {
        // Both sides are floored at 1, so a frame smaller than the margins still yields a positive
        // size and the divisions below stay finite.
        var available = new Size(Math.Max(1, frame.Width - PageMargin * 2), Math.Max(1, frame.Height - PageMargin * 2));
        // With any size that is zero or negative, the whole available box is returned unscaled.
        if (originalPage.Width <= 0 || originalPage.Height <= 0 || drawnPage.Width <= 0 || drawnPage.Height <= 0)
            return available;
        var scale = Math.Min(available.Width / originalPage.Width, available.Height / originalPage.Height);
        var width = drawnPage.Width * scale;
        var height = drawnPage.Height * scale;
        // The factor is capped at 1, so it only ever shrinks. For example, a 432×632 frame leaves
        // 400×600; a 200×300 original gives a scale of 2; a 220×300 drawn page becomes 440×600,
        // then ×0.909 gives 400×545.5.
        var shrink = Math.Min(1, Math.Min(available.Width / width, available.Height / height));
        return new Size(width * shrink, height * shrink);
    }

    // How far a page fitted to the frame's height, with the same margins FitPage uses, exceeds the frame's
    // width, or 0 when the frame is already wide enough.
    public static double FittedExtraWidth(Size frame, Size page)
    {
        if (page.Width <= 0 || page.Height <= 0) return 0;
        // For example, a 500×632 frame and a 210×297 page need 600×210/297 + 32 ≈ 456.2 units of
        // width, so the result is 0.
        var needed = Math.Max(0, frame.Height - PageMargin * 2) * page.Width / page.Height + PageMargin * 2;
        return Math.Max(0, needed - frame.Width);
    }

    // A collapsible group: a header that toggles the visibility of the body beneath it.
    public static StackPanel Section(string title, UIElement body, out FrameworkElement header)
    {
        var button = new SectionHeader(title);
        // The body is collapsed rather than hidden, so a closed section takes no height.
        void Sync() => body.Visibility = button.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
        button.Checked += (_, _) => Sync();
        button.Unchecked += (_, _) => Sync();
        Sync();
        header = button;
        // The body sits directly under its header in the same stack.
        return new StackPanel { Children = { button, body } };
    }

    // A header-height row with a chevron beside a control. Given a body, the chevron is itself the toggle;
    // the row's Tag is what FlushLeadingHeader looks for.
    public static FrameworkElement HeaderRow(UIElement control, UIElement? body = null, string? name = null)
    {
        var row = new DockPanel
        {
            Height = HeaderHeight,
            Margin = new Thickness(0, HeaderTopMargin, 0, HeaderBottomMargin),
            LastChildFill = true,
            Tag = HeaderRowTag,
        };
        FrameworkElement anchor;
        if (body != null)
        {
            // A missing name gives an empty accessible name.
            var toggle = new SectionHeader(name ?? "", chevronOnly: true);
            // This wiring is the same as in Section: the body's visibility follows the chevron
            // toggle, and the initial Sync shows the body, since headers start checked.
            void Sync() => body.Visibility = toggle.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            toggle.Checked += (_, _) => Sync();
            toggle.Unchecked += (_, _) => Sync();
            Sync();
            anchor = toggle;
        }
        else
        {
            anchor = new TextBlock
            {
                Text = "▾", Width = 16, FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };
            anchor.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        }
        DockPanel.SetDock(anchor, Dock.Left);
        row.Children.Add(anchor);
        row.Children.Add(control);
        return row;
    }

    // A hairline in the card-border colour with 6 units of air on either side.
    public static Border Divider()
    {
        var divider = new Border { Height = 1, Margin = new(0, 6, 0, 6) };
        divider.SetResourceReference(Border.BackgroundProperty, "CardBorderBrush");
        return divider;
    }

    public static StackPanel Labeled(string label, UIElement control, FrameworkElement? readout = null)
    {
        var row = new DockPanel { Margin = new(0, 0, 0, 2), LastChildFill = true };
        if (readout != null)
        {
            // The readout is docked and added before the label, so the label fills what is left
            // and trims instead of pushing the readout out.
            DockPanel.SetDock(readout, Dock.Right);
            row.Children.Add(readout);
        }
        row.Children.Add(Label(label));
        return new StackPanel { Margin = new(0, 0, 0, 6), Children = { row, control } };
    }

    public static TextBlock Label(string text)
    {
        // Long translations trim instead of widening the panel.
        var label = new TextBlock { Text = text, FontSize = 11, TextTrimming = System.Windows.TextTrimming.CharacterEllipsis };
        label.SetResourceReference(TextBlock.FontFamilyProperty, "UiFont");
        label.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        return label;
    }

    // A value readout, right-aligned in the monospace face so the number doesn't reflow as it changes.
    public static TextBlock Readout(string text, double width = 44)
    {
        var readout = new TextBlock { Text = text, Width = width, FontSize = 11, TextAlignment = System.Windows.TextAlignment.Right };
        readout.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
        readout.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        return readout;
    }

    // A single status line. Trimming rather than wrapping keeps its one-line height; the full line stays
    // reachable as the tooltip.
    public static TextBlock StatusLine(bool mono = true)
    {
        var line = new TextBlock
        {
            FontSize = 11,
            TextTrimming = System.Windows.TextTrimming.CharacterEllipsis,
            TextWrapping = System.Windows.TextWrapping.NoWrap,
        };
        line.SetResourceReference(TextBlock.FontFamilyProperty, mono ? "MonoFont" : "UiFont");
        line.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        // Bound to the line's own text so the tooltip follows every change.
        line.SetBinding(FrameworkElement.ToolTipProperty, new System.Windows.Data.Binding(nameof(TextBlock.Text)) { Source = line });
        return line;
    }

    // A wrapping note under a section's controls, in the muted face of the field labels.
    public static TextBlock Hint(string text)
    {
        var hint = new TextBlock
        {
            Text = text, FontSize = 11, TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new(0, 0, 0, 8),
        };
        hint.SetResourceReference(TextBlock.FontFamilyProperty, "UiFont");
        hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        return hint;
    }

    // A text link: hand cursor, muted until hovered or focused. The transparent, padded border lets the
    // whole area register clicks.
    public static FrameworkElement LinkButton(string text, Action onClick)
    {
        var label = new TextBlock
        {
            Text = text, FontSize = 12, VerticalAlignment = VerticalAlignment.Center,
        };
        label.SetResourceReference(TextBlock.FontFamilyProperty, "UiFont");
        label.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        void Colour(bool on) => label.SetResourceReference(TextBlock.ForegroundProperty,
            on ? "PrimaryBrush" : "MutedTextBrush");
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        var border = new FrameworkElementFactory(typeof(Border));
        // Without a background, only the text's glyphs would take hits, not the padded area around
        // them.
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.SetValue(Border.PaddingProperty, new Thickness(0, 4, 0, 4));
        border.AppendChild(presenter);
        var link = new Button
        {
            Content = label, Cursor = Cursors.Hand, VerticalAlignment = VerticalAlignment.Center,
            Template = new ControlTemplate(typeof(Button)) { VisualTree = border },
        };
        // The templated button has a label child, so its accessible name is set from the text
        // explicitly.
        AutomationProperties.SetName(link, text);
        link.MouseEnter += (_, _) => Colour(true);
        // Leaving with the mouse keeps the highlight while the link still has keyboard focus, and
        // losing focus keeps it while the mouse is still over it. That way the two sources don't
        // clear each other.
        link.MouseLeave += (_, _) => Colour(link.IsKeyboardFocused);
        link.GotKeyboardFocus += (_, _) => Colour(true);
        link.LostKeyboardFocus += (_, _) => Colour(link.IsMouseOver);
        link.Click += (_, _) => onClick();
        return link;
    }

    public static FrameworkElement Footer(FrameworkElement? link, Button cancel, Button primary)
    {
        // The footer's margins come to 16 at the sides, 8 at the top and 12 at the bottom.
        var footer = new DockPanel { Margin = new Thickness(OptionsInset, OptionsInset / 2, OptionsInset, ColumnGap), LastChildFill = false };
        var commands = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The caller's button margins are overwritten, so spacing is set only here: 8 units
        // between cancel and the primary button.
        cancel.Margin = new Thickness(0);
        primary.Margin = new Thickness(8, 0, 0, 0);
        commands.Children.Add(cancel);
        commands.Children.Add(primary);
        if (link != null)
        {
            DockPanel.SetDock(link, Dock.Left);
            link.Margin = new Thickness(0, 0, ColumnGap, 0);
            footer.Children.Add(link);
        }
        DockPanel.SetDock(commands, Dock.Right);
        footer.Children.Add(commands);
        return footer;
    }

    // Measures its child against the available size but reports no desired size of its own.
    private sealed class NoDesiredSize : Decorator
    {
        protected override Size MeasureOverride(Size constraint)
        {
            // An infinite constraint becomes 0, so the preview never measures itself against
            // unbounded space.
            Child?.Measure(new Size(double.IsInfinity(constraint.Width) ? 0 : constraint.Width,
                                    double.IsInfinity(constraint.Height) ? 0 : constraint.Height));
            // Reporting no size keeps the preview's content from widening the star column or the
            // window. The column's width comes only from the grid's arrangement.
            return new Size(0, 0);
        }
    }

    // The preview fills one column, the options card with its footer takes the other.
    public static Grid Body(FrameworkElement options, FrameworkElement footer, FrameworkElement preview,
        out Border optionsColumn, int columns = 2, bool optionsLeft = false)
    {
        var previewColumn = optionsLeft ? 1 : 0;
        var panelColumn = optionsLeft ? 0 : 1;
        var grid = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition { Width = optionsLeft ? GridLength.Auto : new GridLength(1, GridUnitType.Star) },
                new ColumnDefinition { Width = optionsLeft ? new GridLength(1, GridUnitType.Star) : GridLength.Auto },
            },
        };
        var hosted = new NoDesiredSize { Child = preview };
        Grid.SetColumn(hosted, previewColumn);
        grid.Children.Add(hosted);
        // The options width is set from the column count, so a width set by the caller is
        // overwritten.
        options.Width = ContentWidth(columns);
        options.HorizontalAlignment = HorizontalAlignment.Left;
        options.Margin = new Thickness(OptionsInset, 0, 0, 0);
        // The column count is also passed to the panel, so the width and the layout stay in step.
        TwoColumnPanel.SetColumns(options, columns);
        FlushLeadingHeader(options);
        var card = new System.Windows.Controls.Grid();
        card.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        card.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        card.Children.Add(new ScrollViewer
        {
            Name = OptionsScrollerName, Content = options,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        });
        Grid.SetRow(footer, 1);
        card.Children.Add(footer);
        // With the options on the right, the card is lifted 10 units unless the dialog draws its own caption.
        var captionClear = Application.Current?.TryFindResource("UseDialogCaption") is bool useCustomCaption
            && useCustomCaption ? 0 : 10.0;
        optionsColumn = new Border
        {
            Width = columns >= 2 ? OptionsWidth : NarrowOptionsWidth,
            Margin = new Thickness(0, optionsLeft ? 0 : -captionClear, 0, 0),
            Background = Brushes.Transparent,
            Child = card,
        };
        Grid.SetColumn(optionsColumn, panelColumn);
        // The options column is inserted at index 0, ahead of the preview. Later children render
        // above earlier ones, so the preview draws over any part of the card it overlaps, such as
        // the lifted top margin.
        grid.Children.Insert(0, optionsColumn);
        return grid;
    }

    // Removes the top margin of the panel's first header, found by following first children at most eight
    // levels down. Section headers and header rows both count.
    public static void FlushLeadingHeader(FrameworkElement options)
    {
        var depth = 0;
        // The search stops after eight levels and at any element that is neither a panel, a
        // decorator nor a content control. A header deeper or elsewhere keeps its margin.
        for (FrameworkElement? element = options; element != null && depth < 8; depth++)
        {
            // Header rows are recognised by the private tag string rather than by type, because
            // they are plain DockPanels.
            if (element is SectionHeader || Equals(element.Tag, HeaderRowTag))
            {
                var margin = element.Margin;
                // Only the top margin is cleared; the left, right and bottom margins are kept.
                element.Margin = new Thickness(margin.Left, 0, margin.Right, margin.Bottom);
                return;
            }
            element = element switch
            {
                Panel panel => panel.Children.Count > 0 ? panel.Children[0] as FrameworkElement : null,
                Decorator decorator => decorator.Child as FrameworkElement,
                ContentControl content => content.Content as FrameworkElement,
                _ => null,
            };
        }
    }
}

/// <summary>
/// Section heading: 11-unit muted text carrying a chevron, with no fill and no rule. Clicking anywhere on
/// the row toggles a section's body open or closed.
/// </summary>
internal sealed class SectionHeader : ToggleButton
{
    private readonly TextBlock _chevron;
    private ExpandCollapseState _announced = ExpandCollapseState.Collapsed;

    public SectionHeader(string title) : this(title, chevronOnly: false) { }

    // chevronOnly: the click target is only the chevron itself, one 16-unit column wide.
    internal SectionHeader(string title, bool chevronOnly)
    {
        _chevron = new TextBlock
        {
            Width = 16, FontSize = 11, Foreground = PageWindowLayout.ThemeBrush(Application.Current.TryFindResource("MutedTextBrush")),
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (chevronOnly)
        {
            Content = _chevron;
            // In this mode the toggle has no header margins of its own; the enclosing HeaderRow
            // supplies them.
            Width = 16;
            Margin = new Thickness(0);
        }
        else
        {
            var label = new TextBlock
            {
                Text = title, FontSize = 11, FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = PageWindowLayout.ThemeBrush(Application.Current.TryFindResource("MutedTextBrush")),
                FontFamily = (FontFamily)Application.Current.TryFindResource("UiFont")!,
                VerticalAlignment = VerticalAlignment.Center,
            };
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(_chevron);
            row.Children.Add(label);
            Content = row;
            Margin = new Thickness(0, PageWindowLayout.HeaderTopMargin, 0, PageWindowLayout.HeaderBottomMargin);
        }
        Height = PageWindowLayout.HeaderHeight;
        HorizontalAlignment = chevronOnly ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
        HorizontalContentAlignment = HorizontalAlignment.Left;
        Cursor = System.Windows.Input.Cursors.Hand;
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Left);
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
        border.AppendChild(content);
        Template = new ControlTemplate(typeof(ToggleButton)) { VisualTree = border };
        AutomationProperties.SetName(this, title);
        // The header starts expanded. Sync is called by hand because the Checked handlers below
        // are attached only after this assignment.
        IsChecked = true;
        Sync();
        // The template carries no trigger, so the chevron is driven from the checked state directly.
        Checked += (_, _) => Sync();
        Unchecked += (_, _) => Sync();
    }

    // Raised with (before, after) whenever the expanded state changes.
    internal event Action<ExpandCollapseState, ExpandCollapseState>? ExpandCollapseChanged;

    private void Sync()
    {
        _chevron.Text = IsChecked == true ? "▾" : "▸";
        var state = IsChecked == true ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;
        // _announced starts Collapsed while the constructor sets IsChecked to true. The
        // constructor's own Sync therefore moves it to Expanded, before any handler or peer exists
        // to hear it.
        if (state == _announced) return;
        var before = _announced;
        _announced = state;
        ExpandCollapseChanged?.Invoke(before, state);
        // The peer is looked up only if one already exists, so nothing is raised until automation
        // has asked for this element. A state equal to the last one announced returns early, so
        // each real change is reported once.
        if (UIElementAutomationPeer.FromElement(this) is Peer peer) peer.Announce(before, state);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    // Exposes IExpandCollapseProvider so screen readers see the header as a disclosure.
    private sealed class Peer : ToggleButtonAutomationPeer, IExpandCollapseProvider
    {
        private readonly SectionHeader _owner;
        public Peer(SectionHeader owner) : base(owner) => _owner = owner;
        public override object? GetPattern(PatternInterface patternInterface)
            => patternInterface == PatternInterface.ExpandCollapse ? this : base.GetPattern(patternInterface);
        public ExpandCollapseState ExpandCollapseState
            => _owner.IsChecked == true ? ExpandCollapseState.Expanded : ExpandCollapseState.Collapsed;
        public void Announce(ExpandCollapseState before, ExpandCollapseState now) =>
            RaisePropertyChangedEvent(ExpandCollapsePatternIdentifiers.ExpandCollapseStateProperty, before, now);
        /// <summary>
        /// Expanding or collapsing through automation sets IsChecked, which runs Sync and so
        /// announces the change like a click.
        /// </summary>
        public void Expand() => _owner.IsChecked = true;
        public void Collapse() => _owner.IsChecked = false;
    }
}
