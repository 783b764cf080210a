using System.Windows;
using KillerPDF.Services;

namespace KillerPDF;

/// <summary>
/// The theme in use, its accent, and the program's settings store. A theme is one resource
/// dictionary (<c>Themes/{family}.xaml</c>) merged into the application's resources; an accent
/// other than the family's own is a second, small dictionary merged after it
/// (<c>Themes/Accents/{family}/{accent}.xaml</c>).
/// </summary>
internal static class ThemeManager
{
    private const string ThemeSetting = "Theme";
    private static ResourceDictionary? _theme, _accent;

    /// <summary>The saved theme until one is applied; Dark when none was saved.</summary>
    internal static Theme Current { get; private set; } =
        Enum.TryParse(GetSetting(ThemeSetting), out Theme saved) && Enum.IsDefined(saved) ? saved : Theme.Dark;

    /// <summary>Raised after a theme or accent has been swapped in.</summary>
    internal static event Action? ThemeChanged;

    internal static string? GetSetting(string key) => SettingsStore.Default.Get(key);

    internal static void SetSetting(string key, string value) => SettingsStore.Default.Set(key, value);

    internal static bool SupportsAccents(Theme theme) => ThemeAccentRules.TakesAccents(theme.ToString());

    /// <summary>The family's saved accent, or the one its own dictionary is drawn in.</summary>
    internal static Accent AccentChoiceFor(Theme family)
    {
        string name = family.ToString();
        return Enum.TryParse(GetSetting(ThemeAccentRules.SettingKey(name)), out Accent chosen) && Enum.IsDefined(chosen)
            ? chosen
            : Enum.Parse<Accent>(ThemeAccentRules.BakedAccent(name));
    }

    internal static void ApplyAccent(Theme family, Accent accent)
    {
        SetSetting(ThemeAccentRules.SettingKey(family.ToString()), accent.ToString());
        if (family == Current) Apply(family);
    }

    /// <summary>Swaps the theme's dictionaries in, saves the choice and raises <see cref="ThemeChanged"/>.</summary>
    internal static void Apply(Theme theme)
    {
        string family = theme.ToString();
        string accent = AccentChoiceFor(theme).ToString();
        var merged = Application.Current.Resources.MergedDictionaries;
        if (_theme is not null) merged.Remove(_theme);
        if (_accent is not null) merged.Remove(_accent);
        // First in the list, so the string tables merged after them are untouched; the accent
        // follows the theme so its brushes win.
        merged.Insert(0, _theme = Load($"Themes/{family}.xaml"));
        _accent = SupportsAccents(theme) && accent != ThemeAccentRules.BakedAccent(family)
            ? Load($"Themes/Accents/{family}/{accent}.xaml")
            : null;
        if (_accent is not null) merged.Insert(1, _accent);
        Current = theme;
        SetSetting(ThemeSetting, family);
        ThemeChanged?.Invoke();
    }

    private static ResourceDictionary Load(string path) => new() { Source = new Uri("pack://application:,,,/" + path) };
}
