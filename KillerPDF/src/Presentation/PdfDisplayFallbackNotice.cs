using KillerPdf.Engine.Rendering;

namespace KillerPDF.Presentation;

/// <summary>
/// Maps display selection without choosing fallback wording.
/// </summary>
public static class PdfDisplayFallbackNotice
{
    /// <summary>
    /// Returns a fallback reason after an affirmatively unmanaged display is
    /// observed. A display whose viewport window is not attached yet is
    /// deliberately silent, as is an inverted presentation.
    /// </summary>
    public static string Reason(
        PdfDisplayDiscoverySnapshot display,
        bool inverted)
    {
        // Null, inverted, unavailable and not-yet-attached displays all stay silent, so no notice
        // appears before a monitor is known to be unmanaged.
        if (display == null ||
            inverted ||
            display.Status == PdfDisplayDiscoveryStatus.Unavailable ||
            (display.Status == PdfDisplayDiscoveryStatus.Available &&
             display.FailureOperation == "ViewportWindowNotAttached"))
        {
            return null;
        }

        PdfDisplayPresentationDecision decision =
            PdfDisplayPresentationPolicy.Resolve(display);
        // Only a by-monitor presentation reports its failure operation; other modes return null
        // even when resolution recorded one.
        return decision.Mode == PdfPresentationMode.ByMonitor ? decision.FailureOperation : null;
    }
}
