using System.Security.Cryptography.X509Certificates;

namespace KillerPDF.Services.Signing;

/// <summary>A certificate already in hand, from a store or a file.</summary>
internal sealed class StoreCertificateProvider(X509Certificate2 certificate) : ICertificateProvider
{
    /// <summary>The subject's simple name (its common name, usually), else the whole subject.</summary>
    public string DisplayName => certificate.GetNameInfo(X509NameType.SimpleName, false) is { Length: > 0 } name
        ? name
        : certificate.Subject;

    public X509Certificate2 GetCertificate() => certificate;
}
