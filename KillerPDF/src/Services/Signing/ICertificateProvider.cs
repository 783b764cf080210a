/*
 * Names the certificate-catalog problems and sources, and declares a provider that has a display
 * name and returns an X509Certificate2.
 */
using System.Security.Cryptography.X509Certificates;

namespace KillerPDF.Services.Signing;

internal enum CertificateCatalogProblem
{
    WrongFileType,
    NotACertificate,
    PrivateKey,
    TooLarge,
    CatalogFull,
    CatalogDamaged
}

internal enum CertificateCatalogSource
{
    /// <summary>
    /// The first source stands apart from the four Windows store entries that follow it.
    /// </summary>
    KillerPdf,
    WindowsCurrentUserRoot,
    WindowsLocalMachineRoot,
    WindowsCurrentUserIntermediate,
    WindowsLocalMachineIntermediate
}

internal interface ICertificateProvider
{
    string DisplayName { get; }
    /// <summary>
    /// This is a method rather than a property.
    /// </summary>
    X509Certificate2 GetCertificate();
}
