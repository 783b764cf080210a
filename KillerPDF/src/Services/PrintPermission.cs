using KillerPdf.Engine.Security;

namespace KillerPDF.Services;

/// <summary>
/// Decides what printing a document's permissions allow, and the resolution its pages are
/// rendered at for printing.
/// </summary>
internal static class PrintPermission
{
    /// <summary>Resolution printed at when full-quality printing is permitted.</summary>
    internal const double FullDpi = 300;

    /// <summary>Resolution printed at when only low-quality printing is permitted.</summary>
    internal const double LowQualityDpi = 150;

    /// <summary>
    /// What printing the document's permissions allow: full quality, low quality only, or none.
    /// </summary>
    internal static PrintAllowance Of(PdfDocumentPermissions permissions) => permissions.AllowHighQualityPrinting
        ? PrintAllowance.Allowed
        : (permissions.AllowLowQualityPrinting ? PrintAllowance.LowQualityOnly : PrintAllowance.Forbidden);

    /// <summary>
    /// Any allowance other than low quality, including Forbidden, maps to full resolution; callers
    /// must refuse printing separately.
    /// </summary>
    internal static double Dpi(PrintAllowance allowance) => allowance switch
    {
        PrintAllowance.LowQualityOnly => LowQualityDpi,
        _ => FullDpi,
    };

    /// <summary>
    /// The notice to show for a print answer.
    /// </summary>
    internal static PrintNotice NoticeFor(PrintAnswer answer, bool recipient, bool canLift)
    {
        // A wrong password is reported before anything else, even when printing would otherwise be
        // allowed.
        if (answer.WrongPassword)
            return PrintNotice.WrongPassword;
        if (answer.MayPrint)
            return PrintNotice.None;
        // A refusal the user cannot lift is explained; one that can be lifted shows no notice.
        if (!canLift)
            return recipient ? PrintNotice.RefusedCertificate : PrintNotice.Refused;
        return PrintNotice.RefusedQuietly;
    }

    /// <summary>
    /// Opens a render session at the resolution the allowance permits.
    /// </summary>
    internal static PdfPageRenderSession OpenRenderSession(string path, PrintAllowance allowance, OpenedProtection protection) =>
        PdfPageRenderSession.OpenEngineFirst(path, Dpi(allowance) / 72d, protection, true);
}
