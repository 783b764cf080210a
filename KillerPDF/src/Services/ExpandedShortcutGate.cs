using System.Windows.Input;

namespace KillerPDF.Services;

/// <summary>
/// Which keyboard shortcuts run while a switched-out document tool shows only its expanded column.
/// </summary>
/// <remarks>Pure so a test can drive every combination.</remarks>
internal static class ExpandedShortcutGate
{
    /// <param name="railButtonEnabled">Whether the rail's open button is enabled.</param>
    internal static bool Runs(bool hasPdf, bool hasReadingDocument, bool railButtonEnabled,
        Key key, ModifierKeys modifiers)
    {
        // With a PDF open every shortcut runs. The checks below apply only without one.
        if (hasPdf)
            return true;
        // Alt+Shift+N and Alt+Shift+W run in every state.
        if (key is Key.N or Key.W && modifiers == (ModifierKeys.Alt | ModifierKeys.Shift))
            return true;
        if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift) && ShortcutTable.DocumentToolForDirectKey(key.ToString()) is not null)
            return true;
        // Alt+7 needs only the enabled rail button. Alt+1 through Alt+6 also need a reading
        // document.
        if (railButtonEnabled && modifiers == ModifierKeys.Alt && key == Key.D7)
            return true;
        return hasReadingDocument && railButtonEnabled && modifiers == ModifierKeys.Alt && key is >= Key.D1 and <= Key.D6;
    }
}
