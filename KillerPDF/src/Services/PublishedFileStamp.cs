using System.IO;
using System.Security.Cryptography;

namespace KillerPDF.Services;

internal sealed record PublishedFileStamp(string Path, string Sha256)
{
    internal static PublishedFileStamp Capture(string path) =>
        new(path, Hash(path));

    internal bool Matches()
    {
        try
        {
            return File.Exists(Path) && Hash(Path) == Sha256;
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    private static string Hash(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
