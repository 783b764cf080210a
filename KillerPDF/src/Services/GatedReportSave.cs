using System.Text;

namespace KillerPDF.Services;

/// <summary>
/// Saves a report of a document's content only while the document lets its content out. The
/// gate is asked before the file picker opens, so a refused export never offers a place to save.
/// </summary>
internal static class GatedReportSave
{
    /// <summary>
    /// The path written, or null when the export is not allowed or the picker was cancelled.
    /// Write failures are left to the caller.
    /// </summary>
    internal static string? Save(Func<bool> mayExport, Func<string?> pickPath, Func<string> content)
    {
        if (!mayExport())
            return null;
        if (pickPath() is not { } path)
            return null;
        AtomicFileOutput.Write(path, Encoding.UTF8.GetBytes(content()));
        return path;
    }
}
