namespace KillerPDF.Features.About;

/// <summary>
/// The tray card's host — the one tray preference's mirror setter.
/// </summary>
internal interface IAboutTray
{
    /// <summary>
    /// Setter only; reflects the stored close-to-tray choice.
    /// </summary>
    bool CloseToTray { set; }
}
