namespace KillerPDF.Features.About;

/// <summary>
/// The startup card's host.
/// </summary>
internal interface IAboutStartup
{
    /// <summary>
    /// Setter only; mirrors the saved startup preference into the card.
    /// </summary>
    bool StartWithWindows { set; }
}
