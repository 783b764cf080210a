namespace KillerPDF.Services;

/// <summary>
/// When the Open first command shows its choices dialog.
/// </summary>
/// <remarks>Pure so a test can drive the whole matrix: the dialog shows whenever a PDF is open or no
/// book is in the viewer.</remarks>
internal static class OpenFirstPrompt
{
    /// <summary>
    /// Only a book open with no PDF skips the dialog.
    /// </summary>
    internal static bool Shows(bool hasPdf, bool hasBook) => hasPdf || !hasBook;
}
