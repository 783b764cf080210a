using KillerPdf.Engine.Diagnostics;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

/// <summary>
/// The accessibility review's reads of the bytes it was given, which may be the encrypted
/// original: they open with the key the tab's protection holds.
/// </summary>
internal static class AccessibilityReviewSource
{
    internal static PdfAccessibilityReport Inspect(byte[] source, OpenedProtection? protection)
        => PdfAccessibilityReport.Inspect(Open(source, protection));

    internal static PdfDocument Open(byte[] source, OpenedProtection? protection)
        => PdfEngineIntegration.OpenForReading(source, protection);
}
