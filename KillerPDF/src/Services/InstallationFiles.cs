using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace KillerPDF.Services;

/// <summary>
/// Holds an installation's folders in place while an update works inside them.
/// </summary>
internal static class InstallationFiles
{
    /// <summary>
    /// Opens the folder, and with <paramref name="parents"/> every folder above it, without delete
    /// sharing, so none can be renamed, removed or swapped for a link until the lease is disposed.
    /// Read access, not attributes only: NTFS keeps share modes only for data access. A UNC path or
    /// a redirected folder is refused.
    /// </summary>
    internal static IDisposable PinDirectory(string directory, bool parents)
    {
        directory = Path.GetFullPath(directory);
        if (directory.StartsWith(@"\\", StringComparison.Ordinal))
            throw new IOException("Update folders must be on a local, unredirected path.");
        var paths = new Stack<string>();
        for (var folder = new DirectoryInfo(directory); folder != null; folder = parents ? folder.Parent : null)
            paths.Push(folder.FullName);
        var lease = new Lease();
        try
        {
            // Outermost first, so each folder is already held when the one inside it is opened.
            while (paths.TryPop(out var path))
            {
                // GENERIC_READ, FILE_SHARE_READ | FILE_SHARE_WRITE, OPEN_EXISTING,
                // FILE_FLAG_BACKUP_SEMANTICS | FILE_FLAG_OPEN_REPARSE_POINT.
                var handle = CreateFile(path, 0x80000000, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
                if (handle.IsInvalid)
                {
                    int code = Marshal.GetLastPInvokeError();
                    handle.Dispose();
                    throw new Win32Exception(code);
                }
                lease.Handles.Add(handle);
                if (!GetFileInformationByHandle(handle, out var info))
                    throw new Win32Exception(Marshal.GetLastPInvokeError());
                if ((info.Attributes & (uint)FileAttributes.ReparsePoint) != 0 ||
                    (info.Attributes & (uint)FileAttributes.Directory) == 0)
                    throw new IOException("An update folder is redirected: " + path);
            }
            return lease;
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    private sealed class Lease : IDisposable
    {
        internal readonly List<SafeFileHandle> Handles = [];

        public void Dispose()
        {
            for (int i = Handles.Count - 1; i >= 0; i--) Handles[i].Dispose();
            Handles.Clear();
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInformation
    {
        public uint Attributes;
        public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }

    [DllImport("kernel32.dll", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security,
        uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);
}
