/*
 * Normalizes the extension to start with a dot, then keeps a name already ending in it, ignoring
 * case.
 */
namespace KillerPDF.Services;

/// The extension a save dialog's chosen name ends up with.
internal static class SaveFileNamePolicy
{
    internal static string ApplyExtension(string path, string extension, bool addExtension, bool requireExtension)
    {
        if (!addExtension || string.IsNullOrWhiteSpace(extension)) return path;
        var wanted = extension.StartsWith('.') ? extension : "." + extension;
        var current = Path.GetExtension(path);
        if (current.Equals(wanted, StringComparison.OrdinalIgnoreCase)) return path;
        // Example: "report.txt" with "pdf" becomes "report.txt.pdf" only when requireExtension is
        // set; otherwise it stays.
        return current.Length == 0 || requireExtension ? path + wanted : path;
    }
}
