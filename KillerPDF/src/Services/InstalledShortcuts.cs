using System.IO;
using System.Runtime.InteropServices;

namespace KillerPDF.Services;

/// <summary>
/// Creates the one Desktop icon for an installed copy through the Windows
/// Shell model: a real .lnk wearing the running executable's embedded icon.
/// </summary>
internal static partial class InstalledShortcuts
{
    /// <param name="machine">False for the signed-in user's Desktop, true for
    /// the machine-wide common Desktop.</param>
    internal static string DesktopPath(bool machine)
    {
        // These scopes name fixed last-known paths; they do not require the
        // user's roamed/network Desktop to be online while KillerPDF starts.
        var path = Environment.GetFolderPath(
            machine ? Environment.SpecialFolder.CommonDesktopDirectory :
                Environment.SpecialFolder.DesktopDirectory,
            Environment.SpecialFolderOption.DoNotVerify);
        // An unresolvable Desktop comes back not fully qualified, so throwing here keeps a
        // relative path from putting the link in the current directory.
        if (!Path.IsPathFullyQualified(path))
            throw new DirectoryNotFoundException("The Windows desktop folder is unavailable.");
        return Path.Combine(path, "KillerPDF.lnk");
    }

    /// <summary>
    /// Stages the complete shortcut beside its destination, reloads and
    /// verifies the target, then publishes it with one same-volume rename.
    /// Icon index zero reads the executable icon embedded by build.
    /// </summary>
    internal static void Create(string linkPath, string targetPath)
    {
        if (!Path.IsPathFullyQualified(linkPath) ||
            !Path.IsPathFullyQualified(targetPath))
            throw new ArgumentException("Shortcut and application paths must be absolute.");
        // Normalized paths are what Verify compares against the values the Shell stores, so both
        // sides must be in full form.
        linkPath = Path.GetFullPath(linkPath);
        targetPath = Path.GetFullPath(targetPath);
        if (!File.Exists(targetPath))
            throw new FileNotFoundException("The shortcut target is missing.", targetPath);
        Directory.CreateDirectory(Path.GetDirectoryName(linkPath)!);
        // The staged file sits in the same directory, so the later move is a same-volume rename;
        // the GUID name cannot clash with an existing link.
        var staged = Path.Combine(Path.GetDirectoryName(linkPath)!,
            Guid.NewGuid().ToString("N") + ".lnk");
        try
        {
            var shortcut = (IShellLink)new ShellLink();
            try
            {
                shortcut.SetPath(targetPath);
                shortcut.SetWorkingDirectory(Path.GetDirectoryName(targetPath));
                shortcut.SetDescription("KillerPDF");
                shortcut.SetIconLocation(targetPath, 0);
                ((System.Runtime.InteropServices.ComTypes.IPersistFile)shortcut).Save(staged, true);
            }
            finally { Marshal.FinalReleaseComObject(shortcut); }
            // The staged link is checked before it replaces anything, so a bad save never
            // overwrites a working Desktop icon.
            Verify(staged, targetPath);
            // A same-directory move replaces any old link in one step, so no
            // moment exists between deleting the old link and creating the new one.
            File.Move(staged, linkPath, true);
            // This checks the published file itself, after the rename.
            Verify(linkPath, targetPath);
        }
        finally
        {
            // This removes the staged link after any failure; after a successful move it no longer
            // exists.
            if (File.Exists(staged)) File.Delete(staged);
        }
    }

    private static void Verify(string linkPath, string targetPath)
    {
        var (actualTarget, actualDirectory, actualIcon, iconOffset) = Read(linkPath);
        // Windows paths compare case-insensitively, and the icon index must have persisted as
        // zero.
        if (!string.Equals(actualTarget, targetPath, StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(actualDirectory, Path.GetDirectoryName(targetPath),
                StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(actualIcon, targetPath, StringComparison.OrdinalIgnoreCase) ||
            iconOffset != 0)
            throw new IOException("The installed shortcut could not be verified: " + linkPath);
    }

    /// <summary>Reads back the target, working directory and icon location
    /// stored in the shortcut.</summary>
    internal static (string Target, string WorkingDirectory, string IconPath, int IconIndex)
        Read(string linkPath)
    {
        var shortcut = (IShellLink)new ShellLink();
        try
        {
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)shortcut).Load(
                Path.GetFullPath(linkPath), 0);
            // 32768 characters covers the longest extended-length Windows path, so long targets
            // are not cut off.
            var target = new System.Text.StringBuilder(32768);
            var workingDirectory = new System.Text.StringBuilder(32768);
            var icon = new System.Text.StringBuilder(32768);
            shortcut.GetPath(target, target.Capacity, IntPtr.Zero, 0x4);
            shortcut.GetWorkingDirectory(workingDirectory, workingDirectory.Capacity);
            shortcut.GetIconLocation(icon, icon.Capacity, out var iconIndex);
            return (target.ToString(), workingDirectory.ToString(),
                icon.ToString(), iconIndex);
        }
        finally { Marshal.FinalReleaseComObject(shortcut); }
    }

    /// <summary>The Shell's link object (CLSID_ShellLink), used through IShellLink and IPersistFile.</summary>
    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink { }

    /// <summary>
    /// Members must stay in the interface's vtable order; unused methods are kept only as slots,
    /// and removing or reordering them would call the wrong native method.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"),
     InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLink
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder path,
            int capacity, IntPtr findData, uint flags);

        void GetIDList(out IntPtr list);
        void SetIDList(IntPtr list);

        void GetDescription(
            [Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder description,
            int capacity);

        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string description);

        void GetWorkingDirectory(
            [Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder directory,
            int capacity);

        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string directory);

        void GetArguments(
            [Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder arguments,
            int capacity);

        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int command);
        void SetShowCmd(int command);

        void GetIconLocation(
            [Out, MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder icon,
            int capacity, out int index);

        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string icon, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, uint reserved);
        void Resolve(IntPtr window, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string path);
    }
}
