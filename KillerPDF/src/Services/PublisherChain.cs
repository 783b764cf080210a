using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography.X509Certificates;

namespace KillerPDF.Services;

internal static class PublisherChain
{
    internal static readonly IReadOnlySet<string> PinnedRoots = new HashSet<string>(
        ["D3DD483E2BBF4C05E8AF10F5FA7626CFD3DC3092"],
        StringComparer.OrdinalIgnoreCase);

    internal static void Verify(string path)
    {
        using X509Certificate certificate = X509Certificate.CreateFromSignedFile(path);
        using var certificate2 = new X509Certificate2(certificate);
        using var chain = new X509Chain();
        chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
        chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
        chain.ChainPolicy.UrlRetrievalTimeout = TimeSpan.FromSeconds(15);
        chain.Build(certificate2);
        Decide(
            chain.ChainElements.Select(element => element.Certificate.Thumbprint).LastOrDefault(),
            chain.ChainStatus.Select(status => status.Status));
    }

    internal static void Decide(string? rootThumbprint, IEnumerable<X509ChainStatusFlags> statuses)
    {
        if (rootThumbprint is null || !PinnedRoots.Contains(rootThumbprint))
        {
            throw new SecurityException("The update is not signed under the publisher's certificate authority.");
        }

        if (statuses.Any(status => status == X509ChainStatusFlags.Revoked))
        {
            throw new SecurityException("The update's signing certificate has been revoked.");
        }
    }
}
