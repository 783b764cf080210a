namespace KillerPDF.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using KillerPDF.Services;

/// <summary>
/// The language selector opened by right-clicking its button: every shipped locale, with a
/// country flag, its native name and its culture code.
///
/// The menu holds exactly one item, a <see cref="MenuItem"/> whose header carries the whole
/// selector.
///
/// The rows sit in two columns, so the full list does not run off the screen.
/// </summary>
internal sealed class LanguageMenu
{
    /// <summary>
    /// Table order is display order. The first half of the rows fills the left column and the rest
    /// fill the right.
    /// </summary>
    internal static readonly (Locale Locale, string Name, string Code)[] Languages =
    {
        (Locale.EnUS, "English",              "en-US"),
        (Locale.Bn,   "বাংলা",                "bn"),
        (Locale.CsCZ, "Čeština",              "cs-CZ"),
        (Locale.De,   "Deutsch",              "de-DE"),
        (Locale.Es,   "Español",              "es"),
        (Locale.Fr,   "Français",             "fr-FR"),
        (Locale.HuHU, "Magyar",               "hu-HU"),
        (Locale.ItIT, "Italiano",             "it-IT"),
        (Locale.JaJP, "日本語",                "ja-JP"),
        (Locale.KkKZ, "Қазақша",              "kk-KZ"),
        (Locale.KoKR, "한국어",                "ko-KR"),
        (Locale.NbNO, "Norsk bokmål",         "nb-NO"),
        (Locale.PlPL, "Polski",               "pl-PL"),
        (Locale.PtBR, "Português (Brasil)",   "pt-BR"),
        (Locale.RuRU, "Русский",              "ru-RU"),
        (Locale.SlSI, "Slovenščina",          "sl-SI"),
        (Locale.SvSE, "Svenska",              "sv-SE"),
        (Locale.TrTR, "Türkçe",               "tr-TR"),
        (Locale.UkUA, "Українська",           "uk-UA"),
        (Locale.ViVN, "Tiếng Việt",           "vi-VN"),
        (Locale.ZhCN, "中文 (简体)",           "zh-CN"),
        (Locale.ZhTW, "中文 (繁體)",           "zh-TW"),
    };

    private readonly ContextMenu _menu;
    private readonly FrameworkElement _button;
    private readonly FrameworkElement _pane;
    private readonly System.Action _localeChanged;

    /// <summary>
    /// <paramref name="localeChanged"/> runs once a choice has been applied, so the caller's
    /// own labels can be re-read.
    /// </summary>
    internal LanguageMenu(
        ContextMenu menu,
        FrameworkElement button,
        FrameworkElement contentPane,
        System.Action localeChanged)
    {
        _menu = menu;
        _button = button;
        _pane = contentPane;
        _localeChanged = localeChanged;

        button.ContextMenuOpening += (_, e) =>
        {
            // Open the menu ourselves rather than letting the default context menu handling run.
            e.Handled = true;
            Open();
        };
    }

    internal void Open()
    {
        // A second open request while the menu is showing closes it, so the button toggles the
        // menu.
        if (_menu.IsOpen)
        {
            _menu.IsOpen = false;
            return;
        }
        // The menu is rebuilt on every open, so the checked row always matches
        // LocaleManager.Current at that moment.
        Build();

        FlyoutPlacement.UsePane(_pane);

        FlyoutPlacement.Attach(_menu);
        _menu.IsOpen = true;
        Anim.FadeIn(_menu);
    }

    private void Build()
    {
        _menu.Items.Clear();

        // No padding of the menu's own; the section's margin sets the spacing.
        _menu.Padding = new Thickness(0, 0, 0, 0);

        var locale = LocaleManager.Current;

        // Two columns separated by a faded vertical rule. Each row shows the flag, the native
        // name and, right-aligned, the culture code.
        var section = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(15, 7, 5, 7) };
        var first = new StackPanel { Width = 226 };
        var second = new StackPanel { Width = 226 };

        var rule = new Border
        {
            Width = 1,
            Margin = new Thickness(6, 8, 16, 8),
            Opacity = 0.18,
            IsHitTestVisible = false,
            OpacityMask = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1),
                GradientStops =
                {
                    new(Colors.Transparent, 0),
                    new(Colors.Black, 0.15),
                    new(Colors.Black, 0.85),
                    new(Colors.Transparent, 1),
                },
            },
        };
        rule.SetResourceReference(Border.BackgroundProperty, "TextBrush");

        section.Children.Add(first);
        section.Children.Add(rule);
        section.Children.Add(second);

        // The rows reuse the theme radio style, with the language rows' own margin and vertical
        // padding while keeping the theme radio's horizontal padding.
        var theme = (Thickness)Application.Current.FindResource("ThemeRadioPadding");
        // These keys are overridden in the section's own resources, so only these rows see them
        // and the theme radios elsewhere keep the application values.
        section.Resources["ThemeRadioMargin"] = RowMargin;
        section.Resources["ThemeRadioPadding"] = RowPadding(theme.Left, theme.Right);

        // Rounds up, so the left column is never shorter: the 22 entries give 11 and 11, and 23
        // would give 12 and 11.
        var perColumn = (Languages.Length + 1) / 2;
        var index = 0;
        foreach (var (entry, name, code) in Languages)
        {
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });

            var badge = LanguageFlags.Badge(entry, size: 18);
            badge.Margin = new Thickness(0, 0, 8, 0);

            var label = new TextBlock { Text = name, VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(label, 1);

            var native = new TextBlock
            {
                Text = code,
                Margin = new Thickness(12, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Right,
            };
            native.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
            Grid.SetColumn(native, 2);

            grid.Children.Add(badge);
            grid.Children.Add(label);
            grid.Children.Add(native);

            // IsChecked is set before the Checked handler is attached, so building the rows never
            // triggers a locale change.
            var item = new RadioButton
            {
                Content = grid,
                Tag = entry,
                GroupName = "LangGroup",
                Style = (Style)Application.Current.FindResource("ThemeRadio"),
                IsChecked = entry == locale,
            };
            item.Checked += LocaleItem_Checked;

            (index++ < perColumn ? first : second).Children.Add(item);
        }

        // No bottom margin below the last row of each column: the section's own margin is the
        // spacing to the menu's edge.
        foreach (var column in new[] { first, second })
        {
            if (column.Children.Count > 0)
            {
                var last = column.Children[column.Children.Count - 1] as FrameworkElement;
                if (last != null)
                {
                    last.Margin = new Thickness(last.Margin.Left, last.Margin.Top, last.Margin.Right, 0);
                }
            }
        }

        _menu.Items.Add(new MenuItem
        {
            Header = section,
            StaysOpenOnClick = true,
            Style = (Style)Application.Current.FindResource("PanelMenuItem"),
        });
    }

    // The language row's shape, read from the application resources.
    internal static Thickness RowMargin => (Thickness)Application.Current.FindResource("LanguageRowMargin");

    /// <summary>
    /// Horizontal padding comes from the caller and vertical padding from LanguageRowPadding, so
    /// the rows line up with the theme radios sideways but keep their own height.
    /// </summary>
    internal static Thickness RowPadding(double left, double right)
    {
        var vertical = (Thickness)Application.Current.FindResource("LanguageRowPadding");
        return new Thickness(left, vertical.Top, right, vertical.Bottom);
    }

    private void LocaleItem_Checked(object sender, RoutedEventArgs e)
    {
        // Choosing the locale that is already active does nothing: the callback does not run and
        // the menu stays open.
        if (sender is not RadioButton { Tag: Locale selected } || selected == LocaleManager.Current)
        {
            return;
        }

        // Apply runs before the callback so the caller's labels read the new locale; the menu
        // closes last.
        LocaleManager.Apply(selected);
        _localeChanged();
        _menu.IsOpen = false;
    }
}
