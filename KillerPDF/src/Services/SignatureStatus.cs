using KillerPdf.Engine.Signing;

namespace KillerPDF.Services;

/// <summary>The signature panel's own wording decisions, kept out of window code so they stay unit-testable.</summary>
internal static class SignatureStatus
{
    /// <summary>
    /// Words for one entry's current state — several at once when a change warning joins a still-valid
    /// signature's own verdict, rather than one of them being chosen over the other.
    /// </summary>
    /// <remarks>
    /// A broken certification is the only case that stops at a single key; otherwise the validation verdict
    /// comes first and a later-changes warning is added after it.
    /// </remarks>
    internal static string[] Keys(PdfSignatureInspectionEntry entry)
    {
        // An unsigned entry needs no other checks.
        if (!entry.Signature.IsSigned)
            return ["Str_Panel_SigUnsigned"];
        // A certification broken by disallowed changes replaces the verdict entirely; no
        // changed-after warning is added on top.
        if (entry.Revision?.PermissionAssessment == PdfSignedRevisionPermissionAssessment.InvalidCertificationPermissions)
            return ["Str_Panel_SigCertBroken"];
        var outcome = entry.Verification.ValidationStatus switch
        {
            PdfSignatureValidationStatus.Valid => "Str_Panel_SigValid",
            PdfSignatureValidationStatus.Invalid => "Str_Panel_SigInvalid",
            _ => "Str_Panel_SigIncomplete"
        };
        // The warning is appended after the verdict, so a valid signature can read as both valid
        // and changed.
        return entry.Revision?.HasLaterChanges == true
            ? [outcome, "Str_Panel_SigChanged"]
            : [outcome];
    }
}
