using System;

namespace KillerPDF.Services.Signing;

/// <summary>
/// Catalog entry for one certificate; RawData may be null, so consumers must handle its absence.
/// </summary>
internal sealed record CertificateCatalogEntry(
    string Fingerprint,
    string Subject,
    string Issuer,
    DateTime NotBefore,
    DateTime NotAfter,
    bool IsCertificateAuthority,
    bool IsTrustedRoot,
    CertificateCatalogSource Source,
    byte[]? RawData)
{
    /// <summary>
    /// Only entries whose source is KillerPdf are editable; every other source is read-only.
    /// </summary>
    public bool IsReadOnly => Source != CertificateCatalogSource.KillerPdf;

    public string DisplayName => Subject;
}
