using KillerPdf.Engine.Documents;

namespace KillerPdf.Engine.ColorManagement;

/// <summary>
/// Stand-in: the colour conversion macro step. Converting a document's colours through ICC
/// profiles needs a colour engine that no served package has, so every run reports that it
/// cannot be done here; the macro run records the step as failed.
/// </summary>
public static class PdfColorConversionMacro
{
    /// <exception cref="NotSupportedException">Always.</exception>
    public static PdfMacroOperationResult Execute(PdfMacroStep step, ReadOnlyMemory<byte> source,
        IReadOnlyDictionary<string, string> values, PdfColorProfile? workingCmyk, CancellationToken token)
        => throw new NotSupportedException("Converting colours through ICC profiles is not available here.");
}
