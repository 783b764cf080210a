using System.Security.Cryptography.X509Certificates;

namespace KillerPdf.Engine.Security;

/// <summary>Password encryption for a written copy and the rights its user password grants.</summary>
public sealed record PdfPasswordEncryptionOptions
{
    public string UserPassword { get; init; } = string.Empty;

    public string OwnerPassword { get; init; } = string.Empty;

    public bool AllowLowQualityPrinting { get; init; }

    public bool AllowHighQualityPrinting { get; init; }

    public bool AllowContentCopying { get; init; }

    public bool AllowDocumentModification { get; init; }

    public bool AllowAnnotationModification { get; init; }

    public bool AllowFormFilling { get; init; }

    public bool AllowDocumentAssembly { get; init; }
}

/// <summary>Certificate (public-key) encryption for a written copy: who may open it, and the rights they get.</summary>
public sealed record PdfCertificateEncryptionOptions
{
    public IReadOnlyList<X509Certificate2> Recipients { get; init; } = [];

    public bool AllowLowQualityPrinting { get; init; }

    public bool AllowHighQualityPrinting { get; init; }

    public bool AllowContentCopying { get; init; }

    public bool AllowDocumentModification { get; init; }

    public bool AllowAnnotationModification { get; init; }

    public bool AllowFormFilling { get; init; }

    public bool AllowDocumentAssembly { get; init; }
}
