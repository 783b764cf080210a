/*
 * Declares write-only properties a host uses to show the about card's version, publisher, signing
 * identity and update state, and ShowCard to display it.
 */
using System.Windows;
using System.Windows.Threading;

namespace KillerPDF.Features.About;

/// <summary>
/// The about card's host.
/// </summary>
internal interface IAboutHost : IShellServices
{
    /// <summary>
    /// Every property here has only a setter, so an implementer can display a value without any way
    /// for the about logic to read it back.
    /// </summary>
    string Version { set; }

    string ReleaseDate { set; }

    string Publisher { set; }

    string Alias { set; }

    bool AliasVisible { set; }

    string Thumbprint { set; }

    string Sha256 { set; }

    /// <summary>
    /// The update line has three setters: its text, its visibility and whether it is enabled.
    /// </summary>
    string UpdateText { set; }
    bool UpdateVisible { set; }
    bool UpdateEnabled { set; }

    bool StartupUpdateCheck { set; }

    void ShowCard();
}
