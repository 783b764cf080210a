using System.IO;
using System.Runtime.InteropServices;

namespace KillerPDF.Services;

/// <summary>
/// Resolves Shell items into filesystem paths. An item without a path of its
/// own has its stream copied into a private folder.
/// </summary>
internal static class ShellItems
{
    const uint SigdnFileSystemPath = 0x80058000u;
    const uint SigdnParentRelativeParsing = 0x80018001u;
    // BHID_Stream and IID_IStream.
    static readonly Guid BindStream = new("1CEBB3AB-7C10-499A-A417-92CA16C4CB83");
    static readonly Guid IidStream = new("0000000C-0000-0000-C000-000000000046");

    // One vtable slot of a COM object, for the handful of methods called
    // directly as function pointers.
    static unsafe nint Slot(nint instance, int slot)
    {
        // The first pointer-sized field of a COM object is its vtable.
        nint vtable = *(nint*)instance;
        return ((nint*)vtable)[slot];
    }

    /// <summary>Folder holding streamed-only copies. Each helper instance
    /// works in its own session folder beneath it.</summary>
    internal static string CopyRoot => Path.Combine(Path.GetTempPath(), "KillerPDF-Explorer");

    // A file name safe to create on disk, falling back to a generic one.
    static string SafeName(string? name)
    {
        name = Path.GetFileName(name ?? "");
        // Each invalid character becomes an underscore rather than being dropped.
        foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
        // Trailing dots and spaces are dropped because Windows strips them and the created name
        // would differ.
        name = name.Trim().TrimEnd('.');
        return name.Length != 0 ? name : "document.pdf";
    }

    static void TryDelete(string folder)
    {
        try { Directory.Delete(folder, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
