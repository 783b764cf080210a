using System.Text.RegularExpressions;

namespace KillerPDF.Services;

/// <summary>
/// Replaces any Windows path that may name a user folder with <c>&lt;path&gt;\leafname</c>.
/// </summary>
internal static partial class CrashTextScrub
{
    // The drive form alone would miss UNC paths on network shares.
    [GeneratedRegex(@"(?:[A-Za-z]:\\|\\\\[^\\\s]+\\)[^\r\n""'`<>|*?]*", RegexOptions.CultureInvariant)]
    private static partial Regex WindowsPath();

    internal static string Paths(string text) =>
        string.IsNullOrEmpty(text) ? text ?? ""
            : WindowsPath().Replace(text, match =>
            {
                // Trailing punctuation is kept out of the path and put back after it, so
                // "C:\a\b.pdf)." keeps its ").".
                var path = match.Value.TrimEnd(' ', '.', ',', ';', ':', ')');
                var tail = match.Value[path.Length..];
                var cut = path.TrimEnd('\\').LastIndexOf('\\');
                // Only the last segment survives; "C:\Users\x\doc.pdf" becomes "<path>\doc.pdf",
                // and a bare "C:\" becomes "<path>\".
                var leaf = cut < 0 ? "" : path.TrimEnd('\\')[(cut + 1)..];
                return @"<path>\" + leaf + tail;
            });
}
