using System.Threading;
using System.Windows;

namespace KillerPDF.Services;

/// <summary>
/// The film grain overlay: its saved on/off choice and the application resources that show or hide it.
/// </summary>
static class FilmGrain
{
    const string SettingKey = "FilmGrain";

    /// <summary>
    /// Set while a refresh queued by <see cref="OnSystemColorsChanged"/> has not run yet, so a burst of events
    /// queues only one dispatcher call.
    /// </summary>
    static int _refreshPending;

    internal static bool Enabled { get; private set; } = true;

    /// <summary>
    /// Reads the saved choice, subscribes to <see cref="SystemParameters.StaticPropertyChanged"/> once and
    /// publishes the overlay resources.
    /// </summary>
    internal static void Initialize()
    {
        // Only a saved "0" turns the overlay off; a missing or unreadable setting leaves it on.
        Enabled = ThemeManager.GetSetting(SettingKey) != "0";
        // Removing first keeps a repeated call from subscribing twice.
        SystemParameters.StaticPropertyChanged -= OnSystemColorsChanged;
        SystemParameters.StaticPropertyChanged += OnSystemColorsChanged;
        Publish();
    }

    static void OnSystemColorsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs args)
    {
        // An empty or null PropertyName means every property may have changed, so it also triggers
        // a refresh.
        if (!string.IsNullOrEmpty(args.PropertyName)
            && args.PropertyName is not nameof(SystemParameters.HighContrast)) return;
        var app = Application.Current;
        // Nothing is queued once the dispatcher has begun shutting down.
        if (app is null || app.Dispatcher.HasShutdownStarted) return;
        // Already claimed by an earlier event still queued: that refresh reads the current state,
        // so dropping this one loses nothing.
        if (Interlocked.Exchange(ref _refreshPending, 1) != 0) return;

        // Background priority lets pending input and layout run first.
        _ = app.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            // Reopen the gate before reading: an event raised while this refresh runs queues a fresh one.
            Interlocked.Exchange(ref _refreshPending, 0);
            Publish();
        });
    }

    internal static void Set(bool enabled)
    {
        // An unchanged value neither writes the setting nor republishes.
        if (enabled == Enabled) return;
        Enabled = enabled;
        ThemeManager.SetSetting(SettingKey, enabled ? "1" : "0");
        Publish();
        ThemeManager.Apply(ThemeManager.Current);
    }

    /// <summary>
    /// Writes the two application resources the overlay reads: <c>GrainOpacity</c> and <c>FilmGrainVisibility</c>.
    /// </summary>
    static void Publish()
    {
        var resources = Application.Current?.Resources;
        if (resources is null) return;
        // High Contrast hides the overlay whatever the saved toggle says.
        var shown = Enabled && !SystemParameters.HighContrast;
        // When shown, the local override is removed so the theme's own opacity applies; otherwise an explicit
        // zero overrides it.
        if (shown) resources.Remove("GrainOpacity");
        else resources["GrainOpacity"] = 0d;
        // Visibility follows the same shown flag as the opacity, so High Contrast collapses the
        // overlay too.
        resources["FilmGrainVisibility"] = shown ? Visibility.Visible : Visibility.Collapsed;
    }
}
