using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using KillerPDF.Controls;
using KillerPDF.Services;

namespace KillerPDF;

/// <summary>
/// The interface language. English (<c>Strings/en-US.xaml</c>) is always merged, so every key has
/// a text; a translation the user puts beside the program (<c>Strings/{culture}.xaml</c>) is read
/// as plain data by <see cref="TranslationFileReader"/> and merged after it, overriding the keys it
/// has.
/// </summary>
internal static class LocaleManager
{
    private const string LocaleSetting = "Locale";
    private static ResourceDictionary? _english, _translation;

    /// <summary>The saved language until one is applied; English when none was saved.</summary>
    internal static Locale Current { get; private set; } =
        Enum.TryParse(ThemeManager.GetSetting(LocaleSetting), out Locale saved) && Enum.IsDefined(saved) ? saved : Locale.EnUS;

    /// <summary>Swaps the strings, the UI culture and the culture's font stack in, and saves the choice.</summary>
    internal static void Apply(Locale locale)
    {
        string culture = LanguageMenu.Languages.First(language => language.Locale == locale).Code;
        ResourceDictionary resources = Application.Current.Resources;
        _english ??= new ResourceDictionary { Source = new Uri("pack://application:,,,/Strings/en-US.xaml") };
        if (!resources.MergedDictionaries.Contains(_english)) resources.MergedDictionaries.Add(_english);
        if (_translation is not null) resources.MergedDictionaries.Remove(_translation);
        _translation = locale == Locale.EnUS ? null : Translation(culture, _english);
        if (_translation is not null) resources.MergedDictionaries.Add(_translation);
        CultureInfo.DefaultThreadCurrentUICulture = CultureInfo.CurrentUICulture = CultureInfo.GetCultureInfo(culture);
        resources["UiFont"] = new FontFamily(new Uri("pack://application:,,,/"), UiFontStack.For(culture));
        Current = locale;
        ThemeManager.SetSetting(LocaleSetting, locale.ToString());
    }

    /// <summary>Null when no translation is there or it cannot be read; the English texts stay then.</summary>
    private static ResourceDictionary? Translation(string culture, ResourceDictionary english)
    {
        string file = Path.Combine(AppContext.BaseDirectory, "Strings", culture + ".xaml");
        if (!File.Exists(file)) return null;
        try
        {
            using FileStream stream = File.OpenRead(file);
            var known = english.Keys.OfType<string>().ToHashSet(StringComparer.Ordinal);
            var translation = new ResourceDictionary();
            foreach (var (key, value) in TranslationFileReader.Read(stream, known)) translation[key] = value;
            return translation;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or FormatException or XmlException)
        {
            return null;
        }
    }
}
