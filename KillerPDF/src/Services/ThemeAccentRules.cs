namespace KillerPDF.Services;

/// Which theme families take a user-chosen accent colour.
internal static class ThemeAccentRules
{
    /// <summary>
    /// Ordinal comparison is case-sensitive, so "dark" does not match "Dark".
    /// </summary>
    private static readonly System.Collections.Generic.HashSet<string> AccentFamilies =
        new System.Collections.Generic.HashSet<string>(
            new[] { "Dark", "Light", "Black", "SE98", "TrashPolka" },
            System.StringComparer.Ordinal);

    /// <summary>
    /// Any family that is not listed keeps its own colours and ignores the stored accent.
    /// </summary>
    internal static bool TakesAccents(string family) => AccentFamilies.Contains(family);

    // The default accent: red for TrashPolka, green for every other family.
    internal static string BakedAccent(string family) => family == "TrashPolka" ? "Red" : "Green";

    // The settings key that stores a family's accent.
    internal static string SettingKey(string family) => family + "Accent";
}
