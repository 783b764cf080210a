using System.Security.Cryptography.X509Certificates;

namespace KillerPDF.Services.Signing;

/// <summary>The current user's personal certificate store ("My"), read for encryption recipients.</summary>
internal static class WindowsCertificateStore
{
    /// <summary>The personal certificates a protected copy can be encrypted for; the rest are disposed.</summary>
    internal static IEnumerable<X509Certificate2> ListEncryptionCertificates()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly | OpenFlags.OpenExistingOnly);
        var usable = new List<X509Certificate2>();
        foreach (X509Certificate2 certificate in store.Certificates)
        {
            if (PdfEngineIntegration.CanEncryptForRecipient(certificate)) usable.Add(certificate);
            else certificate.Dispose();
        }
        return usable;
    }
}
