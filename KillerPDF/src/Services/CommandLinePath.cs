/*
 * Writes a KillerPDF.cmd launcher into the install directory and adds that directory to the user
 * or machine Path value in the registry, or removes it again. Register and Unregister open the
 * environment key, then AddTo and RemoveFrom read the unexpanded Path, edit its
 * semicolon-separated entries, and write back only when the text changed, keeping the value's
 * kind. After a write, a WM_SETTINGCHANGE broadcast announces the environment change to running
 * top-level windows.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace KillerPDF.Services;

/// <summary>The opt-in command-line launcher and its persistent search path.</summary>
internal static partial class CommandLinePath
{
    internal const string CommandFileName = "KillerPDF.cmd";
    [LibraryImport("user32.dll", EntryPoint = "SendMessageTimeoutW",
        StringMarshalling = StringMarshalling.Utf16)]
    private static partial nint SendMessageTimeout(
        nint hWnd, uint msg, nint wParam, string lParam,
        uint flags, uint timeout, out nint result);
    private const string UserEnvironmentKey = "Environment";
    private const string MachineEnvironmentKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
    private const string PathValueName = "Path";
    private static readonly nint HwndBroadcast = new(0xffff);
    private const uint WmSettingChange = 0x001a;
    private const uint SmtoAbortIfHung = 0x2;

    /// <summary>
    /// %~dp0 is the script's own directory, so the launcher runs the executable beside it, passes
    /// all arguments and returns its exit code.
    /// </summary>
    internal static string CommandScript(string executableName)
        => "@\"%~dp0" + executableName + "\" %*\r\n@exit /b %ERRORLEVEL%\r\n";

    internal static void Register(string installDirectory, string executableName, bool machine)
    {
        File.WriteAllText(Path.Combine(installDirectory, CommandFileName),
            CommandScript(executableName));
        using var environment = OpenEnvironment(machine);
        // The broadcast is sent only when Path was actually rewritten.
        if (AddTo(environment, installDirectory)) BroadcastEnvironmentChange();
    }

    internal static void Unregister(string installDirectory, bool machine)
    {
        // Access and I/O failures while removing are swallowed, leaving Path as it was.
        try
        {
            using var environment = OpenEnvironment(machine);
            if (RemoveFrom(environment, installDirectory)) BroadcastEnvironmentChange();
        }
        catch (Exception exception) when (exception is UnauthorizedAccessException
            or System.Security.SecurityException or IOException)
        {
        }
    }

    /// <summary>
    /// The machine key must already exist; the user key is created if absent.
    /// </summary>
    private static RegistryKey OpenEnvironment(bool machine)
        => machine
            ? Registry.LocalMachine.OpenSubKey(MachineEnvironmentKey, true)
                ?? throw new InvalidOperationException("The machine environment is unavailable.")
            : Registry.CurrentUser.CreateSubKey(UserEnvironmentKey, true);

    /// <summary>Appends the directory, preserving the value's kind and existing entries.</summary>
    internal static bool AddTo(RegistryKey environment, string directory)
    {
        var (path, kind) = ReadPath(environment);
        var updated = WithEntry(path, directory);
        // An unchanged string means the directory was already present, so nothing is written and
        // false is returned.
        if (string.Equals(updated, path, StringComparison.Ordinal)) return false;
        environment.SetValue(PathValueName, updated, kind);
        return true;
    }

    /// <summary>Removes the directory from an existing PATH, preserving the value's kind.</summary>
    internal static bool RemoveFrom(RegistryKey environment, string directory)
    {
        // With no Path value there is nothing to remove, and no empty value is created.
        if (environment.GetValue(PathValueName, null,
            RegistryValueOptions.DoNotExpandEnvironmentNames) is null) return false;
        var (path, kind) = ReadPath(environment);
        var updated = WithoutEntry(path, directory);
        if (string.Equals(updated, path, StringComparison.Ordinal)) return false;
        environment.SetValue(PathValueName, updated, kind);
        return true;
    }

    private static (string Value, RegistryValueKind Kind) ReadPath(RegistryKey environment)
    {
        const RegistryValueKind fallback = RegistryValueKind.ExpandString;
        // Reading without expansion keeps %VAR% references literal, so writing back does not
        // replace them with their current values.
        var raw = environment.GetValue(PathValueName, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (raw is null) return (string.Empty, fallback);
        var kind = environment.GetValueKind(PathValueName);
        // Kinds other than String or ExpandString are written back as ExpandString, and a
        // non-string value is treated as empty.
        return (raw as string ?? string.Empty,
            kind is RegistryValueKind.ExpandString or RegistryValueKind.String ? kind : fallback);
    }

    internal static string WithEntry(string path, string directory)
    {
        var entries = Entries(path);
        // Returning the original string lets AddTo detect a no-op; when appending, empty entries
        // are dropped.
        if (entries.Any(entry => SameDirectory(entry, directory))) return path;
        entries.Add(Normalize(directory));
        return string.Join(";", entries);
    }

    internal static string WithoutEntry(string path, string directory)
    {
        var entries = Entries(path);
        var remaining = entries.Where(entry => !SameDirectory(entry, directory)).ToList();
        // The original string, empty entries included, is returned when nothing matched.
        return remaining.Count == entries.Count ? path : string.Join(";", remaining);
    }

    /// <summary>
    /// Drops empty and whitespace-only entries, so "C:\A;;C:\B;" yields two entries.
    /// </summary>
    private static List<string> Entries(string path)
        => path.Split(';').Where(entry => entry.Trim().Length != 0).ToList();

    /// <summary>
    /// Trailing separators are trimmed so C:\Tools\ and C:\Tools compare equal.
    /// </summary>
    private static string Normalize(string directory)
        => Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

    internal static bool SameDirectory(string entry, string directory)
    {
        try
        {
            // Quotes and whitespace are stripped and variables expanded before comparing; relative
            // entries never match, and case is ignored.
            var expanded = Environment.ExpandEnvironmentVariables(entry.Trim().Trim('"'));
            if (!IsFullyQualified(expanded)) return false;
            return string.Equals(Normalize(expanded), Normalize(directory),
                StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is ArgumentException
            or NotSupportedException or PathTooLongException) { return false; }
    }

    /// <summary>
    /// Only UNC paths and drive-rooted paths such as C:\ count; "C:foo" is rejected.
    /// </summary>
    private static bool IsFullyQualified(string path)
        => path.StartsWith(@"\\", StringComparison.Ordinal)
        || (path.Length >= 3 && char.IsLetter(path[0]) && path[1] == ':'
            && (path[2] == Path.DirectorySeparatorChar || path[2] == Path.AltDirectorySeparatorChar));

    /// <summary>
    /// Each window gets up to 2000 ms and hung windows are skipped; the result is ignored.
    /// </summary>
    private static void BroadcastEnvironmentChange()
        => SendMessageTimeout(HwndBroadcast, WmSettingChange, nint.Zero,
            UserEnvironmentKey, SmtoAbortIfHung, 2000, out _);
}
