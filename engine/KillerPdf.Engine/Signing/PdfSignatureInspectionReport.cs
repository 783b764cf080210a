using System.Security.Cryptography.X509Certificates;

namespace KillerPdf.Engine.Signing;

/// <summary>What a signature check may use besides the system's own trust.</summary>
public sealed record PdfSignatureTrustOptions
{
    /// <summary>Certificates that may complete a chain: intermediates, or a signer's certificate the
    /// signature leaves out.</summary>
    public IReadOnlyList<X509Certificate2> ExtraCertificates { get; init; } = [];

    /// <summary>Roots trusted beside the system's.</summary>
    public IReadOnlyList<X509Certificate2> AdditionalTrustRoots { get; init; } = [];

    public X509RevocationMode RevocationMode { get; init; } = X509RevocationMode.Offline;

    /// <summary>Evaluate the signer's chain at the time of a trusted signature timestamp rather than now.</summary>
    public bool UseTrustedSignatureTimestamp { get; init; }

    public bool DisableCertificateDownloads { get; init; }
}

/// <summary>One entry for each signature field of the document, in the form's order.</summary>
public sealed record PdfSignatureInspectionReport(IReadOnlyList<PdfSignatureInspectionEntry> Entries);

/// <summary>A signature field, its check, the PAdES level it reaches and, when signed, what became of
/// the revision it signed.</summary>
public sealed record PdfSignatureInspectionEntry(
    PdfSignatureInfo Signature,
    PdfSignatureVerification Verification,
    PdfPadesProfile PadesProfile,
    PdfSignedRevision? Revision);

/// <summary>What the signature field and its signature dictionary say.</summary>
public sealed record PdfSignatureInfo
{
    /// <summary>The field's full name, its ancestors' partial names joined by dots.</summary>
    public string FieldName { get; init; } = string.Empty;

    public bool IsSigned { get; init; }

    /// <summary>An RFC 3161 document timestamp (/ETSI.RFC3161) rather than a signature.</summary>
    public bool IsDocumentTimestamp { get; init; }

    /// <summary>The byte range starts at the file's start and ends at its end, so nothing was added after it.</summary>
    public bool CoversWholeDocument { get; init; }

    public string? SignerName { get; init; }

    public string? Reason { get; init; }

    public string? Location { get; init; }

    public string? ContactInformation { get; init; }

    /// <summary>The signing time the signature claims (/M, else the CMS signing-time attribute); for a
    /// document timestamp, the token's time.</summary>
    public DateTimeOffset? SigningTime { get; init; }
}

/// <summary>The revision a signature covers, and whether changes after it stay within a certification's permissions.</summary>
public sealed record PdfSignedRevision(bool HasLaterChanges, PdfSignedRevisionPermissionAssessment PermissionAssessment);

/// <summary>The outcome of checking one signature.</summary>
public sealed record PdfSignatureVerification
{
    /// <summary>The signature value matches the signed bytes and the signer's public key.</summary>
    public bool IsCryptographicallyValid { get; init; }

    public PdfSignatureValidationStatus ValidationStatus { get; init; } = PdfSignatureValidationStatus.Incomplete;

    public PdfCertificateTrustStatus CertificateTrustStatus { get; init; }

    public PdfRevocationStatus RevocationStatus { get; init; }

    /// <summary>The revocation state of the timestamp authority's chain.</summary>
    public PdfRevocationStatus TimestampRevocationStatus { get; init; }

    public PdfSignatureTimestampStatus SignatureTimestampStatus { get; init; }

    public X509RevocationMode? RequestedRevocationMode { get; init; }

    /// <summary>When the check was asked for.</summary>
    public DateTime? RequestedVerificationTime { get; init; }

    /// <summary>The time the signer's chain was evaluated at: a trusted timestamp's when the options allow it, else now.</summary>
    public DateTime? EvaluatedVerificationTime { get; init; }

    public DateTimeOffset? TrustedTimestampTime { get; init; }

    public string? TimestampError { get; init; }

    public string? TimestampAuthoritySubject { get; init; }

    public string? TimestampAuthorityCertificateSha256 { get; init; }

    public bool? CertificateDownloadsDisabled { get; init; }

    public string? SignerSubject { get; init; }

    public string? SignerIssuer { get; init; }

    public string? SignerCertificateSha256 { get; init; }

    public string? DigestAlgorithmOid { get; init; }

    public string? SignatureAlgorithmOid { get; init; }

    public IReadOnlyList<string> SignaturePolicyOids { get; init; } = [];

    public DateTimeOffset? CertificateNotBefore { get; init; }

    public DateTimeOffset? CertificateNotAfter { get; init; }

    /// <summary>Whether the signer's certificate was within its validity period at the time
    /// <see cref="CertificateTimeStatus"/> names; null when there was no certificate to check.</summary>
    public bool? IsCertificateTimeValid { get; init; }

    public PdfCertificateTimeStatus CertificateTimeStatus { get; init; }

    public IReadOnlyList<string> CertificateChainErrors { get; init; } = [];

    /// <summary>The signer's chain from its certificate up to the root it reached.</summary>
    public IReadOnlyList<PdfCertificateChainElement> CertificateChain { get; init; } = [];

    public string? Error { get; init; }
}

public sealed record PdfCertificateChainElement(string Subject, string Issuer, string Sha256Fingerprint, IReadOnlyList<string> StatusMessages);

// The member names of the statuses below are read out as the resource keys Str_Rep_Status_<name>.

public enum PdfSignatureValidationStatus
{
    /// <summary>Not proven either way: no trusted chain, unknown revocation, or a form that cannot be checked.</summary>
    Incomplete,
    Valid,
    Invalid,
}

public enum PdfCertificateTrustStatus
{
    NotEvaluated,
    Trusted,
    /// <summary>The chain ends at a root neither the system nor the options trust, or stops short of one.</summary>
    Untrusted,
    /// <summary>The chain is broken: a bad signature, constraint or usage within it.</summary>
    Invalid,
}

public enum PdfRevocationStatus
{
    NotChecked,
    Good,
    Revoked,
    Unknown,
}

public enum PdfSignatureTimestampStatus
{
    NotPresent,
    Valid,
    /// <summary>The token matches, but its authority's chain is not trusted.</summary>
    Untrusted,
    Invalid,
}

public enum PdfCertificateTimeStatus
{
    NotChecked,
    ValidAtTrustedTimestamp,
    ValidAtClaimedSigningTime,
    ValidAtVerificationTime,
    OutsideValidityPeriod,
}

public enum PdfPadesProfile
{
    None,
    BaselineB,
    BaselineT,
    BaselineLT,
}

public enum PdfSignedRevisionPermissionAssessment
{
    /// <summary>The signature is no certification, so no DocMDP permissions bind the changes after it.</summary>
    NotCertification,
    NoLaterChanges,
    /// <summary>A certification allows some changes (form filling, signing, comments) and the file has
    /// later revisions; which objects they touch is not checked.</summary>
    LaterChangesNotAssessed,
    /// <summary>The certification allows no changes and the file has later revisions, or its permission
    /// level is none of 1, 2 or 3.</summary>
    InvalidCertificationPermissions,
}
