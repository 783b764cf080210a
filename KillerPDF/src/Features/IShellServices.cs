using System.Windows;

namespace KillerPDF.Features;

/// <summary>
/// What every feature host offers: localized strings, the shell window (owner of dialogs and
/// dispatcher of callbacks) and the current page.
/// </summary>
internal interface IShellServices
{
    string Loc(string key);
    Window Window { get; }
    /// <summary>Zero-based.</summary>
    int CurrentPageIndex { get; }
}
