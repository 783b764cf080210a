using System.Windows;
using KillerPDF.Services;

namespace KillerPDF.Controls;

/// <summary>The film-grain toggle's tooltip: what it does, and why it shows nothing under High Contrast.</summary>
internal static class FilmGrainTip
{
    /// <summary>A missing text falls back to its key, as the app's other lookups do.</summary>
    internal static object Text(Func<string, string?> lookup)
    {
        string tip = lookup("Str_Theme_FilmGrainTip") ?? "Str_Theme_FilmGrainTip";
        // The saved choice stays; High Contrast only hides the grain while it is on.
        return SystemParameters.HighContrast && FilmGrain.Enabled
            ? tip + "\n" + (lookup("Str_Theme_FilmGrainHighContrast") ?? "Str_Theme_FilmGrainHighContrast")
            : tip;
    }
}
