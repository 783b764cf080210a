using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace KillerPDF.Controls;

/// <summary>
/// The tool-contextual command surface: a persistent 27 DIP bar that holds the active tool's
/// option groups, sheds groups to a "more" overflow menu as the window narrows, and collapses
/// a too-wide variants group into a single current-variant chip that opens a popup.
///
/// The owner adds the groups; the bar holds each one's element and measured desired width,
/// and re-lays out the row only when the fit assignment changes.
/// </summary>
public sealed class ToolOptionsBar : Border
{
    public const double RowHeight = 27;

    private readonly List<Group> _groups = [];
    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
    private readonly StackPanel _menu = new() { Margin = new Thickness(10, 6, 10, 6) };
    private readonly Border _chipHost = new() { Padding = new Thickness(6) };
    private readonly Popup _menuPopup;
    private readonly Popup _chipPopup;
    private ToolOptionsAssignment? _fit;
    /// <summary>
    /// NaN never equals a width, so resetting this forces the next measure to run Fit.
    /// </summary>
    private double _fitWidth = double.NaN;
    private bool _measured;
    private bool _remeasure;
    private IInputElement? _priorFocus;
    private Border[] _paddingLayers = [];

    public ToolOptionsBar(EditTool tool, string name, string moreName)
    {
        Tool = tool;
        Height = RowHeight;
        Padding = new Thickness(8, 0, 8, 0);
        BorderThickness = new Thickness(0, 0, 0, 1);
        SnapsToDevicePixels = true;
        SetResourceReference(BackgroundProperty, "AnnotationBarBrush");
        SetResourceReference(BorderBrushProperty, "AnnotationBarBorderBrush");
        AutomationProperties.SetName(this, name);
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Continue);

        // Registered with handledEventsToo, so focus is captured even when a child marks the press
        // handled. Focus is recorded only when it starts outside the bar, so the click handler
        // below can hand it back to the editor.
        AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler((_, _) =>
        {
            if (!IsKeyboardFocusWithin) _priorFocus = Keyboard.FocusedElement;
        }), true);
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            // Only plain buttons count: template parts such as a combo box's toggle are skipped,
            // and so are the overflow button and the variant chips, whose popups take focus.
            // Keyboard activation keeps focus where the user put it.
            if (e.OriginalSource is not ButtonBase { TemplatedParent: null }
                || e.OriginalSource == OverflowButton
                || _groups.Any(g => ReferenceEquals(g.Compact, e.OriginalSource))
                || InputManager.Current.MostRecentInputDevice is not MouseDevice)
                return;
            // The saved element is consumed so one press restores at most once.
            var back = _priorFocus;
            _priorFocus = null;
            if (back is UIElement { IsVisible: true } restore)
                Dispatcher.BeginInvoke(DispatcherPriority.Input, () => restore.Focus());
        }), true);

        OverflowButton = new ToggleButton
        {
            Width = 28,
            Height = 24,
            Margin = new Thickness(6, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Visibility = Visibility.Collapsed,
            Cursor = Cursors.Hand,
            ToolTip = moreName,
            Content = MoreGlyph(),
            // The shared icon-button control template, so the overflow button looks and
            // reacts like every other bar button.
            Template = ToolOptionsControls.IconToggle(new Border(), false, moreName, () => { }).Template,
        };
        AutomationProperties.SetName(OverflowButton, moreName);
        AutomationProperties.SetAutomationId(OverflowButton, "ToolOptionsMore");
        DockPanel.SetDock(OverflowButton, Dock.Right);

        _menuPopup = MakePopup(OverflowButton, _menu, rightAligned: true);
        // The current-variant chip's popup: it hosts the collapsed variants group's content.
        _chipPopup = MakePopup(null, _chipHost, rightAligned: false);

        WirePopup(_menuPopup, OverflowButton);

        var inner = new DockPanel { LastChildFill = true };
        // The docked button goes first so the row fills the remaining width and clips rather than
        // pushing the button off.
        inner.Children.Add(OverflowButton);
        // Clipping hides any overhang when the available width is less than the fitted widths.
        _row.ClipToBounds = true;
        inner.Children.Add(_row);

        var grain = new Border
        {
            IsHitTestVisible = false,
            Margin = new Thickness(-Padding.Left, 0, -Padding.Right, 0),
        };
        grain.SetResourceReference(OpacityProperty, "GrainOpacity");
        grain.SetResourceReference(BackgroundProperty, "GrainBrushShared");
        var darkEdge = new Border { IsHitTestVisible = false, Margin = grain.Margin };
        darkEdge.SetResourceReference(BorderBrushProperty, "BarEdgeDarkBrush");
        darkEdge.SetResourceReference(BorderThicknessProperty, "BarEdgeDarkThickness");
        var host = new Grid();
        host.Children.Add(grain); // under the padded content: it spans the whole bar edge to edge
        host.Children.Add(darkEdge); // over the grain: the bar's darker edge
        _paddingLayers = [grain, darkEdge];
        host.Children.Add(inner);
        // Hosting the popups in the bar's tree gives them a logical parent chain up to the bar,
        // which Owner and InPopup rely on.
        host.Children.Add(_menuPopup);
        host.Children.Add(_chipPopup);
        Child = host;
    }

    public EditTool Tool { get; }
    public ToggleButton OverflowButton { get; }

    public static bool OwnsKey(object? source, Key key, ModifierKeys modifiers)
    {
        // Any modifier means a shortcut, which the bar never claims.
        if (modifiers != ModifierKeys.None) return false;
        // Escape belongs to the bar only inside one of its popups; inline, it is left for the
        // editor.
        if (key == Key.Escape) return InPopup(source as DependencyObject);
        if (key is not (Key.Enter or Key.Space or Key.PageUp or Key.PageDown or Key.End or Key.Home
            or Key.Left or Key.Up or Key.Right or Key.Down)) return false;
        // Activation and navigation keys are claimed anywhere inside a bar, inline or in a popup.
        return Owner(source as DependencyObject) is not null;
    }

    // The edge layers span the bar's padding, so a Padding change re-derives their margins.
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == PaddingProperty)
            foreach (var layer in _paddingLayers)
                layer.Margin = new Thickness(-Padding.Left, 0, -Padding.Right, 0);
    }

    /// <summary>Whether <paramref name="element"/> sits in one of these bars' popups. The popup is
    /// its own visual tree, so the walk falls back to logical parents where the visual chain ends;
    /// reaching the bar itself first means the element is inline, not in a popup.</summary>
    private static bool InPopup(DependencyObject? element)
    {
        // The visual parent is tried first, and the logical parent is used where the visual chain
        // ends. This bridges from popup content to the Popup, which is a logical child of this
        // bar's grid.
        for (var current = element; current is not null;
             current = (current is Visual ? VisualTreeHelper.GetParent(current) : null) ?? LogicalTreeHelper.GetParent(current))
            if (current is Popup) return Owner(current) is not null;
            else if (current is ToolOptionsBar) return false;
        return false;
    }

    /// <summary>Re-measures this bar's groups at the next layout pass. The owner calls this when
    /// group content changed after the first measure; every group's measured widths are flushed,
    /// and when any width changed the fit is recomputed even at an unchanged constraint.</summary>
    public void Remeasure()
    {
        _remeasure = true;
        InvalidateMeasure();
    }

    /// <summary>Remeasures the bar that owns a member element, if any.</summary>
    public static void RemeasureOwner(DependencyObject element) => Owner(element)?.Remeasure();

    /// <summary>The owning bar of a member element, visual or logical: popup content is a
    /// logical child of its bar while its visual tree is its own.</summary>
    private static ToolOptionsBar? Owner(DependencyObject? element)
    {
        for (var current = element; current is not null;
             current = (current is Visual ? VisualTreeHelper.GetParent(current) : null) ?? LogicalTreeHelper.GetParent(current))
            if (current is ToolOptionsBar owner) return owner;
        return null;
    }

    public FrameworkElement? GroupContent(string id) =>
        _groups.FirstOrDefault(g => g.Id == id)?.Content;

    /// <summary>The inline ids in the bar's current layout order.</summary>
    public IReadOnlyList<string> InlineIds => _fit?.Inline ?? [.. _groups.Select(g => g.Id)];

    /// <summary>The overflowed ids in the current layout order.</summary>
    public IReadOnlyList<string> OverflowIds => _fit?.Overflow ?? [];

    /// <summary>Whether the variants row currently shows only its current-variant chip.</summary>
    public bool IsCompact => _fit?.Compact ?? false;

    /// <param name="compact">The group's chip: shown in place of the content when the row is
    /// compact, with the content hosted in the chip's popup.</param>
    /// <param name="overflowOnly">Keep this group out of the inline row in every layout — the
    /// overflow menu is its permanent home.</param>
    public void Add(string id, FrameworkElement content, ButtonBase? compact = null, bool overflowOnly = false)
    {
        content.VerticalAlignment = VerticalAlignment.Center;
        var group = new Group(id, content, compact, overflowOnly);
        // The single chip popup is re-anchored to whichever chip was clicked before it opens.
        if (compact is not null) compact.Click += (_, _) => { _chipPopup.PlacementTarget = compact; _chipPopup.IsOpen = true; };
        _groups.Add(group);
        _measured = false;
        // A newly added group invalidates all cached widths and the fit, so the next measure
        // restages every group.
        _fitWidth = double.NaN;
        InvalidateMeasure();
    }

    // The first pass measures every group; later passes re-measure in place only when asked to.
    // The fit runs again whenever the available width changes or a remeasure changed a width.
    protected override Size MeasureOverride(Size constraint)
    {
        var width = constraint.Width;
        if (!_measured)
            MeasureGroups();
        else if (_remeasure && MeasureInPlace())
            _fitWidth = double.NaN;
        _remeasure = false;
        // Under an infinite or NaN constraint, such as a measure inside an auto-sized parent,
        // there is no width to fit against, and the previous assignment stays.
        if (!double.IsInfinity(width) && !double.IsNaN(width) && width != _fitWidth)
            Fit(width);
        return base.MeasureOverride(constraint);
    }

    /// <summary>Measures every group's element in place and flushes the measured widths;
    /// returns whether any width changed.</summary>
    private bool MeasureInPlace()
    {
        var changed = false;
        foreach (var g in _groups)
        {
            g.Content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Sub-half-DIP differences are treated as rounding noise, so they do not trigger a
            // refit.
            changed |= Math.Abs(g.Content.DesiredSize.Width - g.Width) > 0.5;
            g.Width = g.Content.DesiredSize.Width;
            if (g.Compact is not null)
            {
                g.Compact.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                changed |= Math.Abs(g.Compact.DesiredSize.Width - g.CompactWidth) > 0.5;
                g.CompactWidth = g.Compact.DesiredSize.Width;
            }
        }
        return changed;
    }

    private void MeasureGroups()
    {
        // Stage every element together so each desired width is measured in the live tree
        // (theme styles and bindings need the tree to resolve; a standalone or detached
        // measure yields zero), then clear the row until Fit assigns a home.
        _row.Children.Clear();
        foreach (var g in _groups)
        {
            Detach(g.Content);
            _row.Children.Add(g.Content);
            if (g.Compact is not null)
            {
                Detach(g.Compact);
                _row.Children.Add(g.Compact);
            }
        }
        foreach (var g in _groups)
        {
            g.Content.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            g.Width = g.Content.DesiredSize.Width;
            if (g.Compact is not null)
            {
                g.Compact.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                g.CompactWidth = g.Compact.DesiredSize.Width;
            }
        }
        _row.Children.Clear();
        _measured = true;
    }

    private void Fit(double width)
    {
        _fitWidth = width;
        var slots = _groups.Select(g => new ToolOptionsGroupSpec(g.Id, g.Width, g.Compact is null ? null : g.CompactWidth,
            g.OverflowOnly)).ToList();
        var fit = ToolOptionsLayout.Assign(width, slots, ToolOptionsCatalog.ShedOrder(Tool));
        // An unchanged assignment with a populated row costs nothing; an empty row always
        // repositions (the initial layout after MeasureGroups).
        if (_fit is not null && fit.Inline.SequenceEqual(_fit.Inline) && fit.Compact == _fit.Compact
            && _row.Children.Count > 0) return;
        _fit = fit;

        _row.Children.Clear();
        _menu.Children.Clear();
        _chipHost.Child = null;
        // Every element is detached before re-homing; WPF throws if an element still has a parent
        // when it is added elsewhere.
        foreach (var g in _groups) { Detach(g.Content); if (g.Compact is not null) Detach(g.Compact); }

        var first = true;
        // Inline groups are placed in the order they were added, with a separator only between
        // neighbours. For example, three inline groups give five row children.
        foreach (var g in _groups.Where(g => fit.Inline.Contains(g.Id)))
        {
            if (!first) _row.Children.Add(Separator());
            first = false;
            // In compact mode the chip takes the group's slot and the content moves into the chip
            // popup, so one element is never parented twice.
            if (fit.Compact && g.Compact is not null)
            {
                _row.Children.Add(g.Compact);
                _chipHost.Child = g.Content;
            }
            else _row.Children.Add(g.Content);
        }
        foreach (var g in _groups.Where(g => fit.Overflow.Contains(g.Id)))
            _menu.Children.Add(MenuRow(g.Content));

        var any = fit.Overflow.Count > 0;
        OverflowButton.Visibility = any ? Visibility.Visible : Visibility.Collapsed;
        // A popup whose content has left it is closed, so it never shows an empty card.
        if (!any) _menuPopup.IsOpen = false;
        if (_chipHost.Child is null) _chipPopup.IsOpen = false;
    }

    // A left-aligned overflow menu row at least 32px tall, its content centered vertically
    // within the row's padding.
    private static Border MenuRow(FrameworkElement content) => new()
    {
        MinHeight = 32,
        Child = content,
        Padding = new Thickness(0, 4, 0, 4),
        HorizontalAlignment = HorizontalAlignment.Left,
    };

    /// <summary>The vertical separator between inline groups: 1px wide, 16 tall, centered,
    /// 8px each side.</summary>
    private static Border Separator()
    {
        var sep = new Border { Width = 1, Height = 16, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 8, 0) };
        sep.SetResourceReference(BackgroundProperty, "CardBorderBrush");
        return sep;
    }

    /// <summary>Removes an element from its current parent whatever the parent kind.</summary>
    private static void Detach(FrameworkElement element)
    {
        switch (element.Parent)
        {
            case Panel panel: panel.Children.Remove(element); break;
            // The reference check makes sure only a decorator that actually holds this element is
            // cleared.
            case Decorator decorator when ReferenceEquals(decorator.Child, element): decorator.Child = null; break;
        }
    }

    internal bool Retired { get; private set; }
    internal bool MenusOpen => _menuPopup.IsOpen || _chipPopup.IsOpen;

    /// <summary>Tool release: marks the bar retired, closes both popups and unchecks the
    /// overflow button.</summary>
    internal void Retire()
    {
        // Once retired, the bar has no path back to active.
        Retired = true;
        _menuPopup.IsOpen = false;
        _chipPopup.IsOpen = false;
        OverflowButton.IsChecked = false;
    }

    /// <summary>The More glyph (E712), the overflow button's face, in the shared icon font.</summary>
    private static TextBlock MoreGlyph()
    {
        var glyph = new TextBlock
        {
            Text = "\uE712",
            FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        glyph.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        glyph.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        return glyph;
    }

    /// <summary>The shared bar popup: a transparent window holding a 1px-bordered, rounded card
    /// with a non-interactive grain layer over its content. rightAligned pins the popup's right
    /// edge to the target's right (the More menu).</summary>
    internal static Popup MakePopup(UIElement? target, FrameworkElement content, bool rightAligned)
    {
        var grain = new Border
        {
            IsHitTestVisible = false,
            CornerRadius = new CornerRadius(4),
        };
        grain.SetResourceReference(OpacityProperty, "GrainOpacity");
        grain.SetResourceReference(BackgroundProperty, "GrainBrushShared");
        var host = new Grid();
        host.Children.Add(content);
        host.Children.Add(grain);
        var frame = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = host,
        };
        frame.SetResourceReference(BackgroundProperty, "MenuBackgroundBrush");
        frame.SetResourceReference(BorderBrushProperty, "MenuBorderBrush");
        // Tab and Ctrl+Tab cycle within the popup's content.
        KeyboardNavigation.SetTabNavigation(frame, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetControlTabNavigation(frame, KeyboardNavigationMode.Cycle);

        var popup = new Popup
        {
            PlacementTarget = target,
            Placement = PlacementMode.Custom,
            VerticalOffset = 0,
            StaysOpen = false,
            AllowsTransparency = true,
            Child = frame,
            // Just below the target, 4px apart.
            CustomPopupPlacementCallback = (popupSize, targetSize, _) =>
                [new(
                    new Point(rightAligned ? targetSize.Width - popupSize.Width : 0, targetSize.Height + 4),
                    PopupPrimaryAxis.Horizontal)],
        };

        // The popup's frame takes focus on open, and Escape while it holds focus closes the
        // popup and returns focus to the placement target.
        var returnFocus = false;
        // Deferred so focus moves after the popup has opened and its content is connected to
        // input.
        popup.Opened += (_, _) => frame.Dispatcher.BeginInvoke(DispatcherPriority.Input,
            () => frame.MoveFocus(new TraversalRequest(FocusNavigationDirection.First)));
        frame.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape) return;
            // The flag limits focus return to Escape; a click-away close leaves focus wherever the
            // click put it.
            returnFocus = true;
            popup.IsOpen = false;
            e.Handled = true;
        };
        popup.Closed += (_, _) =>
        {
            if (!returnFocus) return;
            returnFocus = false;
            // With no placement target, as with the chip popup before its first chip click, focus
            // is not moved.
            if (popup.PlacementTarget is { } back)
                back.Dispatcher.BeginInvoke(DispatcherPriority.Input, () => back.Focus());
        };
        return popup;
    }

    private static void WirePopup(Popup popup, ToggleButton button)
    {
        button.Checked += (_, _) => popup.IsOpen = true;
        button.Unchecked += (_, _) => popup.IsOpen = false;
        // While open, the button ignores the mouse. Otherwise the press that dismisses the popup
        // through StaysOpen=false would also toggle the button and reopen it.
        popup.Opened += (_, _) => { button.IsChecked = true; button.IsHitTestVisible = false; };
        popup.Closed += (_, _) =>
        {
            button.IsChecked = false;
            // Re-enabled only after the Checked→Closed round trip completes, or the dismissal re-opens.
            button.Dispatcher.BeginInvoke(DispatcherPriority.Input, () => button.IsHitTestVisible = true);
        };
        button.PreviewKeyDown += (_, e) =>
        {
            // With Alt held, WPF reports the key as Key.System and puts the real key in SystemKey,
            // so both are checked for Alt+Down.
            if ((e.Key == Key.System ? e.SystemKey : e.Key) == Key.Down && (Keyboard.Modifiers & ModifierKeys.Alt) != 0)
            {
                popup.IsOpen = true;
                e.Handled = true;
            }
        };
    }

    private sealed class Group(string id, FrameworkElement content, ButtonBase? compact, bool overflowOnly)
    {
        public string Id { get; } = id;
        public FrameworkElement Content { get; } = content;
        public ButtonBase? Compact { get; } = compact;
        public bool OverflowOnly { get; } = overflowOnly;
        /// <summary>
        /// Widths are set by MeasureGroups and MeasureInPlace and stay 0 until the first measure.
        /// </summary>
        public double Width;
        public double CompactWidth;
    }
}
