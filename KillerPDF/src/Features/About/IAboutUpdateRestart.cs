namespace KillerPDF.Features.About;

/// <summary>
/// The about card's host when it takes part in the update restart: unsaved work holds the update,
/// and the open documents are handed to the process that starts after it.
/// </summary>
internal interface IAboutUpdateRestart
{
    bool IsDirty { get; }

    /// <summary>
    /// Stages the open documents for the next process; null or a throw stops the update.
    /// </summary>
    IUpdateRestartHandoff? PrepareUpdateRestart();
}
