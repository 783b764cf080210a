namespace KillerPdf.Engine.Security;

/// <summary>The rights an encrypted document's /P grants to whoever opens it with the user password.</summary>
public sealed class PdfDocumentPermissions
{
    public bool AllowLowQualityPrinting { get; init; }

    public bool AllowHighQualityPrinting { get; init; }

    public bool AllowContentCopying { get; init; }

    public bool AllowDocumentModification { get; init; }

    /// <summary>Whether /P withholds any right it can grant.</summary>
    public bool DeclaresLimits { get; init; }

    /// <summary>
    /// Reads the /P bits (numbered from 1): 3 print, 4 modify, 5 copy, 6 annotate; from revision 3
    /// also 9 fill forms, 10 extract for accessibility, 11 assemble, 12 print at full quality.
    /// Before revision 3 printing is always at full quality.
    /// </summary>
    internal static PdfDocumentPermissions FromFlags(int flags, int revision)
    {
        bool Bit(int number) => (flags & (1 << (number - 1))) != 0;
        int[] meaningful = revision >= 3 ? [3, 4, 5, 6, 9, 10, 11, 12] : [3, 4, 5, 6];
        return new PdfDocumentPermissions
        {
            AllowLowQualityPrinting = Bit(3),
            AllowHighQualityPrinting = Bit(3) && (revision < 3 || Bit(12)),
            AllowContentCopying = Bit(5),
            AllowDocumentModification = Bit(4),
            DeclaresLimits = !meaningful.All(Bit),
        };
    }
}
