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

    /// <summary>
    /// The filesystem paths of an IShellItemArray's items, in its order. An item without a path of
    /// its own has its stream copied into a new session folder under CopyRoot, each copy in a
    /// folder of its own so equal names cannot collide; when any item fails, the session folder is
    /// removed and the failure is thrown.
    /// </summary>
    internal static unsafe IReadOnlyList<string> Paths(nint shellItemArray)
    {
        uint count;
        // IShellItemArray::GetCount is slot 7 and GetItemAt slot 8.
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, uint*, int>)Slot(shellItemArray, 7))(shellItemArray, &count));
        var paths = new List<string>((int)count);
        string? session = null;
        try
        {
            for (uint index = 0; index < count; index++)
            {
                nint item;
                Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, uint, nint*, int>)Slot(shellItemArray, 8))(shellItemArray, index, &item));
                try
                {
                    string? path = DisplayName(item, SigdnFileSystemPath);
                    if (path is null)
                    {
                        // The session folder is made only when the first item needs a copy.
                        session ??= Path.Combine(CopyRoot, Guid.NewGuid().ToString("N"));
                        path = CopyStream(item, Path.Combine(session, index.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                    }
                    paths.Add(path);
                }
                finally { Marshal.Release(item); }
            }
        }
        catch
        {
            if (session != null) TryDelete(session);
            throw;
        }
        return paths;
    }

    /// <summary>IShellItem::GetDisplayName (slot 5); null when the item has no such name.</summary>
    static unsafe string? DisplayName(nint item, uint sigdn)
    {
        char* name;
        if (((delegate* unmanaged[Stdcall]<nint, uint, char**, int>)Slot(item, 5))(item, sigdn, &name) < 0) return null;
        try { return new string(name); }
        finally { Marshal.FreeCoTaskMem((nint)name); }
    }

    /// <summary>
    /// Binds the item's stream (IShellItem::BindToHandler, slot 3) and copies it into the folder
    /// under the item's own name, read through ISequentialStream::Read (slot 3).
    /// </summary>
    static unsafe string CopyStream(nint item, string folder)
    {
        Guid bind = BindStream, iid = IidStream;
        nint stream;
        Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, nint, Guid*, Guid*, nint*, int>)Slot(item, 3))(item, 0, &bind, &iid, &stream));
        try
        {
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, SafeName(DisplayName(item, SigdnParentRelativeParsing)));
            using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write);
            var buffer = new byte[81920];
            fixed (byte* data = buffer)
            {
                while (true)
                {
                    uint read;
                    // S_FALSE (1) marks the end with a short read; only a negative result fails.
                    Marshal.ThrowExceptionForHR(((delegate* unmanaged[Stdcall]<nint, byte*, uint, uint*, int>)Slot(stream, 3))(stream, data, (uint)buffer.Length, &read));
                    if (read == 0) break;
                    file.Write(buffer, 0, (int)read);
                }
            }
            return path;
        }
        finally { Marshal.Release(stream); }
    }

    static void TryDelete(string folder)
    {
        try { Directory.Delete(folder, recursive: true); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
