/*
 * Builds the theme flyout: a column of theme radio buttons, an optional vertical accent strip for
 * themes that support accents, and a film grain checkbox. Toggle rebuilds the whole panel each
 * time it opens, and Refresh rebuilds it while open. Picking a theme or accent runs ThemeManager
 * inside a transition callback, then raises ThemeApplied. The _applying flag is set only while
 * that apply runs, so a Refresh during it does not rebuild. Accent swatch brushes are cached
 * statically per (theme, accent) pair, frozen, and shared by every picker instance.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using KillerPDF.Services;
using KillerPDF.Shell;

namespace KillerPDF.Controls;

/// <summary>The compact Theme picker — themes, per-family accent strip, film grain — presented as a
/// themed flyout attached to the theme button.</summary>
internal sealed class ThemePicker
{
    /// <summary>
    /// When set, the transition receives the apply action and decides when to run it; when null,
    /// RunTransition cross-fades the window content instead.
    /// </summary>
    internal Action<Action>? ThemeChangeTransition { get; set; }
    internal Action<Action>? AccentChangeTransition { get; set; }
    internal Action? ThemeApplied { get; set; }
    private void RunTransition(Action<Action>? transition, Action apply)
    {
        if (transition != null) transition(apply);
        else ThemeTransition.CrossFade(_window.Content as FrameworkElement, apply);
    }

    /// <summary>
    /// Order of this array is the top-to-bottom order of the theme radio buttons.
    /// </summary>
    private static readonly Theme[] Themes = [Theme.Dark, Theme.Light, Theme.Black, Theme.SE98, Theme.TrashPolka, Theme.Blood, Theme.Greed, Theme.Cyanotic, Theme.Ectoplasm, Theme.Decay, Theme.Malaise, Theme.Sepulchre, Theme.Delirium, Theme.Mourning];
    /// <summary>
    /// Strip layout: 7 left margin + 26 swatch width + 2 right margin = 35.
    /// </summary>
    private const double AccentStripWidth = 35;
    private const double AccentSlideMs = 170;
    /// <summary>
    /// Static cache, so each (theme, accent) brush is resolved from XAML at most once per process,
    /// even across rebuilds.
    /// </summary>
    private static readonly Dictionary<(Theme, Accent), Brush> AccentStripBrushes = [];
    /// <summary>
    /// Holds only the accent radio buttons of the strip currently shown; RingAccentStrip walks it
    /// to update rings and scaling.
    /// </summary>
    private readonly List<RadioButton> _accentDots = [];
    private readonly Window _window;
    private readonly ContextMenu _menu;
    private readonly FrameworkElement _button;
    private readonly FrameworkElement? _pane;
    private Grid? _accentHost;
    private CheckBox? _filmGrainCheck;
    /// <summary>
    /// True only for the duration of an apply triggered from this picker; Refresh checks it.
    /// </summary>
    private bool _applying;

    internal ThemePicker(Window window, ContextMenu menu, FrameworkElement button, FrameworkElement? contentPane)
    {
        _window = window;
        _menu = menu;
        _button = button;
        _pane = contentPane;
        // This is the app's own dropdown: swallow the requested ContextMenu and lay out our styled one instead.
        _button?.ContextMenuOpening += (_, e) => { e.Handled = true; Toggle(); };
    }

    /// <summary>
    /// Opening always rebuilds first, so the panel reflects the current theme, accent and film
    /// grain state; the menu then fades in over 150 ms.
    /// </summary>
    internal void Toggle()
    {
        if (_menu.IsOpen) { _menu.IsOpen = false; return; }
        Build();
        FlyoutPlacement.UsePane(_pane);
        FlyoutPlacement.Attach(_menu, null);
        _menu.IsOpen = true;
        _menu.BeginAnimation(UIElement.OpacityProperty,
            new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(150)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } });
    }

    internal void Refresh()
    {
        // Build clears _menu.Items, so skipping it while _applying keeps the panel that raised the
        // Checked event from being replaced mid-handler.
        if (_menu.IsOpen && !_applying) Build();
    }

    private void Build()
    {
        // Old children are discarded, so references to the previous accent strip and its dots are
        // dropped too.
        _menu.Items.Clear();
        _menu.Padding = new Thickness(0);
        _accentHost = null;
        _accentDots.Clear();

        // Two columns by two rows: themes in column 0, accent strip in column 1, and row 1 spans
        // both for the rule and film grain.
        var panel = new Grid { Margin = new Thickness(15, 7, 5, 7) };
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        panel.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var panelStack = new StackPanel();
        Grid.SetColumn(panelStack, 0);
        panel.Children.Add(panelStack);

        foreach (var theme in Themes)
        {
            // IsChecked is set in the initializer before the Checked handler is attached, so
            // building the list never applies a theme.
            var rb = new RadioButton
            {
                Content = ThemeLabel(theme),
                Tag = theme,
                GroupName = "ThemeGroup",
                Style = (Style)_window.FindResource("ThemeRadio"),
                IsChecked = ThemeManager.Current == theme,
            };
            rb.Checked += (_, _) => Theme_Checked(panel, theme);
            panelStack.Children.Add(rb);
        }

        if (HasAccents(ThemeManager.Current))
        {
            _accentHost = BuildAccentStrip(ThemeManager.Current);
            panel.Children.Add(_accentHost);
        }

        var theming = new StackPanel();
        Grid.SetRow(theming, 1);
        Grid.SetColumnSpan(theming, 2);

        var rule = new Border
        {
            Height = 1,
            Margin = new Thickness(0, 0, 9, 8),
            Opacity = .18,
            IsHitTestVisible = false,
        };
        // The mask fades the rule in over the first 15% and out over the last 15%, leaving it
        // solid between.
        rule.OpacityMask = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(1, 0),
            GradientStops =
            [
                new GradientStop(Colors.Transparent, 0),
                new GradientStop(Colors.Black, .15),
                new GradientStop(Colors.Black, .85),
                new GradientStop(Colors.Transparent, 1),
            ],
        };
        // A resource reference rather than a fixed brush keeps the rule's color in step when the
        // theme changes under the open menu.
        rule.SetResourceReference(Border.BackgroundProperty, "TextBrush");
        theming.Children.Add(rule);

        var filmGrain = new CheckBox
        {
            Style = (Style)_window.FindResource("ThemeCheck"),
            IsChecked = FilmGrain.Enabled,
            Margin = new Thickness(0),
        };
        filmGrain.SetResourceReference(ContentControl.ContentProperty, "Str_Theme_FilmGrain");
        filmGrain.Click += (_, _) => FilmGrain.Set(filmGrain.IsChecked == true);
        filmGrain.ToolTip = FilmGrainTip.Text(key => _window.TryFindResource(key) as string);
        // The tooltip text is rebuilt on every opening so it uses the strings and state current at
        // that moment.
        filmGrain.ToolTipOpening += (_, _) =>
            filmGrain.ToolTip = FilmGrainTip.Text(key => _window.TryFindResource(key) as string);
        _filmGrainCheck = filmGrain;
        theming.Children.Add(filmGrain);

        panel.Children.Add(theming);

        _menu.Items.Add(panel);
    }

    /// <summary>
    /// Usable with the flyout closed; the checkbox is synced only if a panel has been built.
    /// </summary>
    internal void ToggleFilmGrain()
    {
        FilmGrain.Set(!FilmGrain.Enabled);
        if (_filmGrainCheck is not null) _filmGrainCheck.IsChecked = FilmGrain.Enabled;
    }

    private void Theme_Checked(Grid panel, Theme theme)
    {
        // Clicking the already active theme does nothing, which also covers Checked firing for the
        // current theme.
        if (theme == ThemeManager.Current) return;
        _applying = true;
        try
        {
            RunTransition(ThemeChangeTransition, () => { ThemeManager.Apply(theme); DwmChrome.SetThemeBorder(_window); ThemeApplied?.Invoke(); });
        }
        finally { _applying = false; }
        // The strip is replaced after the apply so it shows the new family's accents, or is
        // removed when that family has none.
        ReplaceAccentStrip(panel, theme, animate: true);
    }

    private void ReplaceAccentStrip(Grid panel, Theme family, bool animate)
    {
        if (_accentHost is not null) panel.Children.Remove(_accentHost);
        _accentHost = null;
        _accentDots.Clear();
        // For a family without accents the column is simply left empty.
        if (!HasAccents(family)) return;
        _accentHost = BuildAccentStrip(family);
        panel.Children.Add(_accentHost);
        if (!animate) return;
        _accentHost.Width = 0;
        // Clipping hides the 26-wide swatches while the host grows from 0 to 35.
        _accentHost.ClipToBounds = true;
        var slide = new DoubleAnimation(0, AccentStripWidth, TimeSpan.FromMilliseconds(AccentSlideMs))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        // Once the slide ends the animation is removed and a plain local Width set, so later code
        // sees 35 rather than a value held by the animation clock; the null check covers a strip
        // removed mid-slide.
        slide.Completed += (_, _) =>
        {
            if (_accentHost is null) return;
            _accentHost.BeginAnimation(FrameworkElement.WidthProperty, null);
            _accentHost.Width = AccentStripWidth;
        };
        _accentHost.BeginAnimation(FrameworkElement.WidthProperty, slide);
    }

    private Grid BuildAccentStrip(Theme family)
    {
        var host = new Grid { Width = AccentStripWidth };
        Grid.SetColumn(host, 1);

        var divider = new Border
        {
            Width = 1,
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 6, 0, 6),
        };
        divider.SetResourceReference(Border.BackgroundProperty, "MenuBorderBrush");
        host.Children.Add(divider);

        var strip = new Grid { Margin = new Thickness(7, 0, 2, 6) };
        // The strip is one Tab stop, and arrow keys cycle through its swatches.
        KeyboardNavigation.SetTabNavigation(strip, KeyboardNavigationMode.Once);
        KeyboardNavigation.SetDirectionalNavigation(strip, KeyboardNavigationMode.Cycle);
        foreach (var (accent, hex) in StripColors(family))
        {
            // Each accent gets an equal star row, so swatches share the strip height evenly.
            strip.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var swatch = new Border
            {
                Style = (Style)_window.FindResource("AccentDot"),
                Margin = new Thickness(0),
                Width = 26,
                Height = double.NaN,
                VerticalAlignment = VerticalAlignment.Stretch,
                Background = AccentStripBrush(family, accent, hex),
                RenderTransformOrigin = new Point(.5, .5),
                RenderTransform = new ScaleTransform(),
            };
            // The current accent starts ringed; RingAccentStrip updates rings afterwards.
            if (ThemeManager.AccentChoiceFor(family) == accent)
                swatch.BorderBrush = _window.TryFindResource("TextBrush") as Brush;
            // Replacing the RadioButton template with a stretched ContentPresenter makes the whole
            // swatch the click target with no radio glyph.
            var clickable = new FrameworkElementFactory(typeof(ContentPresenter));
            clickable.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
            clickable.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Stretch);
            var rb = new RadioButton
            {
                Tag = accent,
                GroupName = "ThemeAccentGroup",
                Content = swatch,
                Width = 26,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                VerticalContentAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(0, 0, 0, accent == StripColors(family).Last().Item1 ? 0 : 8),
                IsChecked = ThemeManager.AccentChoiceFor(family) == accent,
                FocusVisualStyle = null,
                Template = new ControlTemplate(typeof(RadioButton)) { VisualTree = clickable },
            };
            // The accessible name comes from a Str_Color_ resource, for example Str_Color_Blue,
            // falling back to the enum name.
            AutomationProperties.SetName(rb, _window.TryFindResource("Str_Color_" + accent) as string ?? accent.ToString());
            // Hover and keyboard focus changes all recompute the ring and scale for every dot, not
            // just the one raising the event.
            rb.MouseEnter += (_, _) => RingAccentStrip(family);
            rb.MouseLeave += (_, _) => RingAccentStrip(family);
            rb.GotKeyboardFocus += (_, _) => RingAccentStrip(family);
            rb.LostKeyboardFocus += (_, _) => RingAccentStrip(family);
            rb.Checked += (_, _) =>
            {
                // Guards against re-applying when Checked fires for the accent that is already
                // chosen, including when RingAccentStrip sets IsChecked.
                if (ThemeManager.AccentChoiceFor(family) == accent) return;
                _applying = true;
                try { RunTransition(AccentChangeTransition, () => { ThemeManager.ApplyAccent(family, accent); DwmChrome.SetThemeBorder(_window); ThemeApplied?.Invoke(); }); }
                finally { _applying = false; }
                // Re-ringing afterwards moves the ring to the newly chosen accent.
                RingAccentStrip(family);
            };
            _accentDots.Add(rb);
            Grid.SetRow(rb, strip.RowDefinitions.Count - 1);
            strip.Children.Add(rb);
        }

        host.Children.Add(strip);
        return host;
    }

    private static bool HasAccents(Theme theme) => ThemeManager.SupportsAccents(theme);

    // Resolves the Str_Theme_* key through the resource cascade; falls back to the enum name.
    private object ThemeLabel(Theme theme) =>
        _window.TryFindResource(theme == Theme.SE98 ? "Str_Theme_98SE" : "Str_Theme_" + theme)
        ?? (theme == Theme.SE98 ? "98SE" : theme.ToString());

    private void RingAccentStrip(Theme family)
    {
        var current = ThemeManager.AccentChoiceFor(family);
        var ring = _window.TryFindResource("TextBrush") as Brush;
        foreach (var dot in _accentDots)
        {
            var swatch = (Border)dot.Content;
            // IsChecked is forced to match ThemeManager's choice, so the strip reflects the
            // applied accent rather than only the last click.
            bool isCurrent = dot.Tag is Accent a && a == current;
            dot.IsChecked = isCurrent;
            // A swatch is ringed if hovered, keyboard-focused or current; otherwise its border is
            // transparent.
            swatch.BorderBrush = dot.IsMouseOver || dot.IsKeyboardFocusWithin || isCurrent ? ring : Brushes.Transparent;
            // Hovered swatches grow to 1.06 wide and 1.03 tall over 100 ms, except in SE98;
            // animations without a From start at the current scale.
            bool overFlat = dot.IsMouseOver && family != Theme.SE98;
            if (swatch.RenderTransform is ScaleTransform scale)
            {
                scale.BeginAnimation(ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(overFlat ? 1.06 : 1.0, TimeSpan.FromMilliseconds(100)));
                scale.BeginAnimation(ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(overFlat ? 1.03 : 1.0, TimeSpan.FromMilliseconds(100)));
            }
        }
    }

    private static Brush AccentStripBrush(Theme family, Accent accent, string flatHex)
    {
        if (AccentStripBrushes.TryGetValue((family, accent), out var b)) return b;

        // The flat hex from StripColors is the result for SE98 and whenever no SelectionBg brush
        // can be loaded.
        Brush brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(flatHex));
        if (family != Theme.SE98)
        {
            // For family Dark and accent Teal this is Themes/Dark.xaml when BakedAccent("Dark")
            // returns "Teal", and Themes/Accents/Dark/Teal.xaml otherwise.
            var resourcePath = accent.ToString() == ThemeAccentRules.BakedAccent(family.ToString())
                                             ? $"Themes/{family}.xaml"
                                             : $"Themes/Accents/{family}/{accent}.xaml";
            try
            {
                var d = new ResourceDictionary { Source = new Uri("pack://application:,,,/" + resourcePath) };
                // CloneCurrentValue gives a copy independent of the loaded dictionary, which can
                // then be frozen and cached.
                if (d["SelectionBg"] is Brush s) brush = s.CloneCurrentValue();
            }
            catch { }
        }
        // Freezing makes the brush unmodifiable, so the one cached instance can be shared by every
        // swatch built for this pair.
        brush.Freeze();
        AccentStripBrushes[(family, accent)] = brush;
        return brush;
    }

    /// <summary>
    /// Entry order is the strip's top-to-bottom order, and the last entry is the one without a
    /// bottom gap; families not named here use the final list.
    /// </summary>
    private static (Accent Accent, string Hex)[] StripColors(Theme family) => family switch
    {
        Theme.Light => [
            (Accent.Red,     "#931A1A"),
            (Accent.Orange,  "#C7710F"),
            (Accent.Yellow,  "#EAD900"),
            (Accent.Green,   "#1B5E20"),
            (Accent.Teal,    "#0D827E"),
            (Accent.Blue,    "#18608E"),
            (Accent.Purple,  "#5A1690"),
            (Accent.Magenta, "#A60070"),
        ],
        Theme.Black => [
            (Accent.Red,     "#FF2929"),
            (Accent.Orange,  "#FF910A"),
            (Accent.Yellow,  "#FFEB00"),
            (Accent.Green,   "#00FF66"),
            (Accent.Teal,    "#0AFFE7"),
            (Accent.Blue,    "#298DFF"),
            (Accent.Purple,  "#B829FF"),
            (Accent.Magenta, "#FF2BBD"),
        ],
        Theme.TrashPolka => [
            (Accent.Red,     "#D7263D"),
            (Accent.Orange,  "#EE7B22"),
            (Accent.Yellow,  "#EED500"),
            (Accent.Green,   "#7A9A3A"),
            (Accent.Teal,    "#1E9A96"),
            (Accent.Blue,    "#3A6FD0"),
            (Accent.Purple,  "#8A4CC2"),
            (Accent.Magenta, "#E4588E"),
        ],
        Theme.SE98 => [
            (Accent.Red,     "#800000"),
            (Accent.Orange,  "#A05000"),
            (Accent.Yellow,  "#EAD900"),
            (Accent.Green,   "#006000"),
            (Accent.Teal,    "#008080"),
            (Accent.Blue,    "#000080"),
            (Accent.Purple,  "#5A376E"),
            (Accent.Magenta, "#750052"),
        ],
        _ => [
            (Accent.Red,     "#DD504B"),
            (Accent.Orange,  "#E8962C"),
            (Accent.Yellow,  "#EAD900"),
            (Accent.Green,   "#1EA54C"),
            (Accent.Teal,    "#1FB8A8"),
            (Accent.Blue,    "#4580D9"),
            (Accent.Purple,  "#B982E3"),
            (Accent.Magenta, "#FF52C9"),
        ],
    };
}
