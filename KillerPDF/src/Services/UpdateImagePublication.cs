/*
 * Builds the PowerShell text of an update helper that, once run as a separate process, checks a
 * downloaded KillerPDF image or installer against a remembered SHA-256 and signer thumbprint and
 * then publishes or runs it. RememberVerified must first store that hash and thumbprint under the
 * download's full path in the static VerifiedHashes map; Script, Installer and VerifiedHash look
 * it up there and throw when it is missing. Script and Installer each encode a $plan object
 * through Value, then append fixed script blocks in a set order: the entry function, the compiled
 * native guard, the $ops table of file operations, optional override text and a last line that
 * calls the entry function and turns its result into the exit code. The guard text is built once
 * from a template with a task-name prefix from TaskPrefix and then cached.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace KillerPDF.Services;

/// <summary>
/// All members are static, so the remembered hashes and the cached guard text are shared by every
/// caller in the process.
/// </summary>
internal static class UpdateImagePublication
{
    private static readonly ConcurrentDictionary<string, (string Sha256, string SignerThumbprint)> VerifiedHashes =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Stores a verified download's identity for the later script builders. Both values are checked
    /// for shape before storing, so only well-formed hex ever reaches a generated script; their
    /// case is kept as given. A null argument fails on its Length before anything is stored.
    /// </summary>
    internal static void RememberVerified(string path, string sha256, string signer)
    {
        // The hash must be exactly 64 hex characters, the 32 bytes of a SHA-256 digest;
        // Uri.IsHexDigit accepts 0-9, a-f and A-F. A 63-character value, or 64 characters
        // containing a 'g', throws here and nothing is recorded.
        if (sha256.Length != 64 || Array.Exists(sha256.ToCharArray(), c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException("The verified update hash is invalid.");
        // The thumbprint must be 40 hex characters, the 20 bytes of a SHA-1 certificate
        // thumbprint; the script's TargetIdentity and CaptureOriginal test for the same length of
        // 40.
        if (signer.Length != 40 || Array.Exists(signer.ToCharArray(), c => !Uri.IsHexDigit(c)))
            throw new InvalidDataException("The verified update signer is invalid.");
        // The key is the full path, so a relative or dotted spelling of the same file later finds
        // the same entry; Script, Installer and VerifiedHash normalise their download argument the
        // same way before looking it up.
        VerifiedHashes[Path.GetFullPath(path)] = (sha256, signer);
    }

    /// <summary>
    /// Returns the hash remembered for a download, throwing InvalidDataException rather than
    /// returning null when RememberVerified was never called for that path.
    /// </summary>
    internal static string VerifiedHash(string download)
    {
        // Normalised with GetFullPath to match the key RememberVerified stored.
        if (!VerifiedHashes.TryGetValue(Path.GetFullPath(download), out var verified))
            throw new InvalidDataException("The update has no retained verification hash.");
        return verified.Sha256;
    }

    /// <summary>
    /// Returns, without running it, the helper script that replaces target with the verified
    /// download. A null version or hive makes the script skip the registry step, and a non-empty
    /// hive other than HKLM or HKCU makes that step throw. guardEmitted true leaves the guard out,
    /// for a caller that has already put it in the script. originalHash and originalSigner, when 64
    /// and 40 characters long, let CaptureOriginal keep them instead of reading the installed copy.
    /// The only side effect here is the recovery report written beside the download.
    /// </summary>
    internal static string Script(string download, string target, bool elevated, string releasesUrl, string displayName,
        string? version = null, string? hive = null, string? reopen = null, bool showReport = false,
        string? overrides = null, bool guardEmitted = false, string? originalHash = null, string? originalSigner = null)
    {
        // Full paths both find the dictionary key and give the script absolute paths, so the
        // helper does not depend on its working directory.
        download = Path.GetFullPath(download);
        // The staged, backup and restoration names are built from this full path, which keeps them
        // in the target's folder and on its volume, as File.Replace requires.
        target = Path.GetFullPath(target);
        // A download that was never remembered cannot be published; the message carries its path
        // so the file can still be found.
        if (!VerifiedHashes.TryGetValue(download, out var verified))
            throw new InvalidDataException("This update has no retained verification hash. Download retained at: " + download);
        // Passed on in the case RememberVerified received it. The script compares it with the
        // upper-case hex from BitConverter using PowerShell's -ne, which ignores case, so either
        // case matches.
        var sha = verified.Sha256;
        // The publisher name the certificate subject must contain; KillerUpdateGuard.Publisher
        // matches it as a case-insensitive substring alongside the exact thumbprint.
        var signer = "Alex Example";
        // Each side file gets a fresh 32-digit GUID suffix (format N has no hyphens), e.g.
        // C:\App\KillerPDF.exe.new- followed by 32 hex digits. Stage and Restore create files with
        // CreateNew, which fails on an existing file, so fresh names keep leftovers of an earlier
        // run from blocking this one.
        var staged = target + ".new-" + Guid.NewGuid().ToString("N");
        // File.Replace moves the installed copy here; Restore copies it back if the published
        // image fails its checks.
        var backup = target + ".old-" + Guid.NewGuid().ToString("N");
        // Restore first writes the backup's bytes here, checks their hash, and only then swaps
        // this copy into the target, so the backup itself stays intact until the swap succeeds.
        var restore = target + ".restore-" + Guid.NewGuid().ToString("N");
        // A fixed name beside the download, so a later call for the same download overwrites the
        // earlier report.
        var report = download + ".recovery.txt";
        // Written now, before the helper exists, so that if the helper never starts the paths and
        // expected hash are still on disk. The script overwrites this text with its own failure
        // message, or deletes the file after an update that ends with no warning. An IO failure
        // here throws out of Script before any script is returned.
        File.WriteAllText(report, "Update publication has not been confirmed. If the helper cannot run, retain these files." + Environment.NewLine +
            "Target: " + target + Environment.NewLine + "Download: " + download + Environment.NewLine +
            "Staging path (not yet verified): " + staged + Environment.NewLine + "Backup path: " + backup + Environment.NewLine +
            "Restoration path: " + restore + Environment.NewLine + "Expected SHA-256: " + sha + Environment.NewLine +
            "Manual download: " + releasesUrl);
        // The script opens with the Function text: $ErrorActionPreference = 'Stop', which makes
        // every error terminating, and the definition of Invoke-UpdateImagePublication. Everything
        // after it is data and helpers that the last line hands to that function.
        var script = new StringBuilder(Function);
        // A pscustomobject rather than a hashtable, so the script can later set properties such as
        // Unsafe and OriginalHash and copy the plan with PSObject.Copy in Recover and
        // RelaunchInstalled. Each Value call writes one "Name = expression" line, and the newlines
        // separate the entries of the literal.
        script.AppendLine("$plan = [pscustomobject]@{");
        Value(script, "Download", download);
        // The file Replace overwrites and Relaunch starts; PinParents refuses it when it is a UNC
        // path or any parent folder is a link.
        Value(script, "Target", target);
        Value(script, "Staged", staged);
        Value(script, "Backup", backup);
        Value(script, "Restore", restore);
        // The same path the C# code just wrote, so the script's Report operation overwrites that
        // file.
        Value(script, "Report", report);
        // Compared in turn with the download's bytes, the held staged copy and the held published
        // target.
        Value(script, "Hash", sha);
        // Named in every failure report as the manual download.
        Value(script, "Releases", releasesUrl);
        // Forms the registry key names under Uninstall and under Software that Metadata writes the
        // version to.
        Value(script, "DisplayName", displayName);
        // An empty Version, like an empty Hive, makes Metadata return without touching the
        // registry.
        Value(script, "Version", version ?? "");
        // Metadata throws on any non-empty value other than HKLM or HKCU; the function catches
        // that after publication and records it as a warning, so the update still stands.
        Value(script, "Hive", hive ?? "");
        // Arguments for the relaunched app; Launch quotes a non-empty value as one argument and
        // passes none when it is empty.
        Value(script, "Reopen", reopen ?? "");
        Value(script, "Signer", signer);
        // The thumbprint remembered for the download; Publisher compares it with the file
        // certificate's thumbprint, ignoring case.
        Value(script, "Thumb", verified.SignerThumbprint);
        // Empty values tell CaptureOriginal to read the installed copy's hash and thumbprint
        // itself before anything changes.
        Value(script, "OriginalHash", originalHash ?? "");
        Value(script, "OriginalThumb", originalSigner ?? "");
        // False lets Recover reopen a target whose hash equals the new image's hash; Installer
        // sets it true.
        script.AppendLine("IsInstaller = $false");
        // Elevated makes Launch start the app with the desktop shell's token, falling back to a
        // one-time task for the signed-in user, instead of starting it directly.
        script.AppendLine("Elevated = " + (elevated ? "$true" : "$false"));
        // Unsafe starts false. The function sets it true while a published image that failed its
        // checks is still unrestored, and the last line then skips Recover so that image is not
        // started.
        script.AppendLine("Unsafe = $false");
        // ShowReport decides whether a failure opens the report in Notepad; the closing brace ends
        // the plan literal.
        script.AppendLine("ShowReport = " + (showReport ? "$true" : "$false")).AppendLine("}");
        // A non-elevated helper wraps the guard so a load failure is written to the report, shown
        // if asked for, and the installed copy reopened, then the script exits with 1 before any
        // file changes. An elevated helper gets the guard bare; under the Stop preference its
        // failure ends the script just as early. With guardEmitted set neither is added.
        if (!guardEmitted && !elevated)
        {
            // When the guard cannot load, the report says so, is shown if asked for, and the
            // installed copy is reopened instead of the helper closing silently.
            script.AppendLine("try {").AppendLine(Guard).AppendLine("} catch {")
                .AppendLine("    try { [IO.File]::AppendAllText($plan.Report, [Environment]::NewLine + 'The update helper could not load: ' + $_.Exception.Message) } catch { }")
                .AppendLine("    if ($plan.ShowReport) { try { Start-Process -FilePath (Join-Path ([Environment]::SystemDirectory) 'notepad.exe') -ArgumentList ('\"' + $plan.Report + '\"') } catch { } }")
                .AppendLine("    if (Test-Path -LiteralPath $plan.Target) { try { if ($plan.Reopen) { Start-Process -FilePath $plan.Target -ArgumentList $plan.Reopen } else { Start-Process -FilePath $plan.Target } } catch { } }")
                .AppendLine("    exit 1").AppendLine("}");
        }
        else if (!guardEmitted) script.AppendLine(Guard);
        // Defines $ops, a hashtable of script blocks for every file step (read, hash, stage,
        // replace, restore, relaunch). The blocks call one another through $ops when they run, so
        // an entry replaced later is the one all of them use.
        script.AppendLine(Operations);
        // Appended after $ops exists and before the last line, so override text can reassign $ops
        // entries or plan values that the entry function then uses.
        if (overrides != null) script.AppendLine(overrides);
        // Exit code 0 means the image was published and verified. On failure the report may be
        // shown, and when the target still exists and is not marked Unsafe, Recover reopens it
        // only if its hash matches the captured original or the new image and its signature checks
        // out. Errors from both are swallowed so the exit code stays 1.
        script.AppendLine("if (Invoke-UpdateImagePublication $plan $ops) { exit 0 } else { if ($plan.ShowReport) { try { & $ops.ShowReport $plan.Report } catch { } }; if ((& $ops.Exists $plan.Target) -and -not $plan.Unsafe) { try { & $ops.Recover $plan } catch { } }; exit 1 }");
        // Only the text is returned; running it, and with what rights, is up to the caller.
        return script.ToString();
    }

    /// <summary>
    /// Builds the name prefix of the one-time relaunch tasks. Only ASCII letters and digits are
    /// kept, since char.IsLetterOrDigit alone would also pass letters from other alphabets. For
    /// example "Killer PDF 2!" gives "KillerUpdate-KillerPDF2-", and a name with no such characters
    /// gives "KillerUpdate-App-". The guard's sweep deletes old tasks whose names start with this
    /// prefix, so it must stay the same for one application.
    /// </summary>
    internal static string TaskPrefix(string displayName)
    {
        var label = new StringBuilder();
        foreach (var c in displayName)
            if (c < 128 && char.IsLetterOrDigit(c)) label.Append(c);
        return "KillerUpdate-" + (label.Length == 0 ? "App" : label.ToString()) + "-";
    }

    /// <summary>
    /// Built on first use by putting the prefix for "KillerPDF", which is
    /// "KillerUpdate-KillerPDF-", into every placeholder of the template: the new task's name and
    /// the sweep's match pattern alike. Two threads may both build it, producing equal text.
    /// </summary>
    internal static string Guard => _guard ??= GuardTemplate.Replace("__KILLER_TASK_PREFIX__", TaskPrefix("KillerPDF"));

    /// <summary>
    /// Cache for Guard; null until the first read.
    /// </summary>
    private static string? _guard;

    // Compiles the native guard (parent pinning, image locking, signature checks and the relaunch)
    // and defines the functions that reopen the updated app, through a one-time task when needed.
    private const string GuardTemplate = @"if (-not ('KillerUpdateGuard' -as [type])) {
# A helper running as administrator (the trusted machine path, or a per-user copy run as
# administrator) compiles in a fresh folder only Administrators and SYSTEM can open. Add-Type
# writes its source and DLL to TMP before loading them, and the inherited TMP is the user's own
# folder, where any process of that user could swap them in between (2026-10-28 review, DEP-001).
$killerTemp = $null; $killerSaved = @($env:TMP, $env:TEMP)
if (([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)) {
    $killerTemp = Join-Path ([Environment]::GetFolderPath('Windows')) ('Temp\KillerTools-' + [Guid]::NewGuid().ToString('N'))
    $acl = New-Object Security.AccessControl.DirectorySecurity
    $acl.SetAccessRuleProtection($true, $false)
    foreach ($sid in 'S-1-5-32-544', 'S-1-5-18') {
        $acl.AddAccessRule((New-Object Security.AccessControl.FileSystemAccessRule((New-Object Security.Principal.SecurityIdentifier $sid), 'FullControl', 'ContainerInherit,ObjectInherit', 'None', 'Allow')))
    }
    $null = [IO.Directory]::CreateDirectory($killerTemp, $acl)
    $env:TMP = $killerTemp; $env:TEMP = $killerTemp
}
try {
$killerGuardCode = @'
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32.SafeHandles;
public static class KillerUpdateGuard {
    private sealed class Parents : IDisposable {
        internal readonly List<SafeFileHandle> Handles = new List<SafeFileHandle>();
        public void Dispose() { for (int i = Handles.Count - 1; i >= 0; i--) Handles[i].Dispose(); Handles.Clear(); }
    }
    // Opens every parent folder without following links and without delete sharing, so none can
    // be renamed or swapped for a link until the lease is disposed. UNC paths are refused.
    public static IDisposable PinParents(string target) {
        target = Path.GetFullPath(target);
        if (target.StartsWith(@""\\"", StringComparison.Ordinal)) throw new IOException(""Update publication requires a local, unredirected path."");
        var paths = new Stack<string>();
        for (var dir = Directory.GetParent(target); dir != null; dir = dir.Parent) paths.Push(dir.FullName);
        var lease = new Parents();
        try {
            while (paths.Count > 0) {
                string path = paths.Pop();
                // Read access, not attributes only: NTFS keeps share modes only for data access, so an
                // attributes handle would not stop a rename (as InstallationFiles.PinDirectory does).
                var handle = CreateFile(path, 0x80000000, 3, IntPtr.Zero, 3, 0x02200000, IntPtr.Zero);
                if (handle.IsInvalid) { int code = Marshal.GetLastWin32Error(); handle.Dispose(); throw new Win32Exception(code); }
                lease.Handles.Add(handle);
                FileInformation info;
                if (!GetFileInformationByHandle(handle, out info)) throw new Win32Exception(Marshal.GetLastWin32Error());
                if ((info.Attributes & 0x400) != 0 || (info.Attributes & 0x10) == 0) throw new IOException(""A publication directory is redirected: "" + path);
            }
            if (File.Exists(target) && (File.GetAttributes(target) & FileAttributes.ReparsePoint) != 0) throw new IOException(""The publication target is redirected."");
            return lease;
        } catch { lease.Dispose(); throw; }
    }
    // Opens the image itself rather than anything a link points to, refuses a link or folder, and
    // denies writers, renames and deletion while the caller holds the stream.
    public static FileStream OpenImage(string path) {
        var handle = CreateFile(Path.GetFullPath(path), 0x80000000, 1, IntPtr.Zero, 3, 0x00200000, IntPtr.Zero);
        if (handle.IsInvalid) { int code = Marshal.GetLastWin32Error(); handle.Dispose(); throw new Win32Exception(code); }
        try {
            FileInformation info;
            if (!GetFileInformationByHandle(handle, out info)) throw new Win32Exception(Marshal.GetLastWin32Error());
            if ((info.Attributes & 0x410) != 0) throw new IOException(""The published image is redirected."");
            return new FileStream(handle, FileAccess.Read);
        } catch { handle.Dispose(); throw; }
    }
    // True when the file's embedded Authenticode signature validates (cache-only retrieval, no
    // network), its certificate has the expected thumbprint, and its subject names the publisher.
    public static bool Publisher(string path, string thumbprint, string signer) {
        string thumb, subject;
        if (!Signature(path, out thumb, out subject)) return false;
        return string.Equals(thumb, thumbprint, StringComparison.OrdinalIgnoreCase)
            && subject.IndexOf(signer, StringComparison.OrdinalIgnoreCase) >= 0;
    }
    public static bool Signature(string path, out string thumbprint, out string subject) {
        thumbprint = """"; subject = """";
        IntPtr name = IntPtr.Zero, file = IntPtr.Zero, data = IntPtr.Zero;
        try {
            using (var source = X509Certificate.CreateFromSignedFile(path))
            using (var certificate = new X509Certificate2(source)) {
                thumbprint = certificate.Thumbprint ?? """";
                subject = certificate.Subject ?? """";
            }
            name = Marshal.StringToHGlobalUni(path);
            file = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustFile)));
            data = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(TrustData)));
            var fileInfo = new TrustFile(); fileInfo.Size = (uint)Marshal.SizeOf(typeof(TrustFile)); fileInfo.Path = name;
            Marshal.StructureToPtr(fileInfo, file, false);
            var trust = new TrustData(); trust.Size = (uint)Marshal.SizeOf(typeof(TrustData));
            trust.UiChoice = 2; trust.UnionChoice = 1; trust.File = file; trust.ProviderFlags = 0x1000;
            Marshal.StructureToPtr(trust, data, false);
            var action = new Guid(""00AAC56B-CD44-11d0-8CC2-00C04FC295EE"");
            return thumbprint.Length > 0 && WinVerifyTrust(IntPtr.Zero, ref action, data) == 0;
        }
        catch { return false; }
        finally {
            if (data != IntPtr.Zero) Marshal.FreeHGlobal(data);
            if (file != IntPtr.Zero) Marshal.FreeHGlobal(file);
            if (name != IntPtr.Zero) Marshal.FreeHGlobal(name);
        }
    }
    // Starts the published image and fails unless a process was actually created. An elevated
    // helper starts it with the desktop shell's own token, at normal integrity, and only when that
    // shell belongs to this account and session.
    public static void Launch(string target, string reopen, bool elevated) {
        string arguments = string.IsNullOrEmpty(reopen) ? """" : Quote(reopen);
        if (!elevated) {
            var start = new ProcessStartInfo(target, arguments);
            start.UseShellExecute = false; start.CreateNoWindow = true; start.WorkingDirectory = Path.GetDirectoryName(target);
            // The helper runs with PSModulePath cut down to PowerShell's own folder; the app gets the user's back.
            string original = Environment.GetEnvironmentVariable(""KillerOriginalPSModulePath"");
            if (!string.IsNullOrEmpty(original)) start.EnvironmentVariables[""PSModulePath""] = original;
            start.EnvironmentVariables.Remove(""KillerOriginalPSModulePath"");
            using (var process = Process.Start(start))
                if (process == null) throw new IOException(""The updated application did not start."");
            return;
        }
        uint shellPid;
        IntPtr shell = GetShellWindow();
        if (shell == IntPtr.Zero || GetWindowThreadProcessId(shell, out shellPid) == 0) throw new IOException(""The normal desktop shell is unavailable."");
        using (var shellProcess = Process.GetProcessById((int)shellPid))
            if (shellProcess.SessionId != Process.GetCurrentProcess().SessionId) throw new IOException(""The shell is in another session."");
        IntPtr processHandle = OpenProcess(0x1000, false, shellPid), token = IntPtr.Zero, primary = IntPtr.Zero, environment = IntPtr.Zero;
        if (processHandle == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
        try {
            if (!OpenProcessToken(processHandle, 0xB, out token)) throw new Win32Exception(Marshal.GetLastWin32Error());
            using (var shellIdentity = new WindowsIdentity(token))
            using (var current = WindowsIdentity.GetCurrent())
                if (shellIdentity.User == null || !shellIdentity.User.Equals(current.User)) throw new IOException(""The shell belongs to another account."");
            int elevation, returned;
            if (!GetTokenInformation(token, 20, out elevation, sizeof(int), out returned) || returned != sizeof(int) || elevation != 0)
                throw new IOException(""A normal-integrity shell token could not be established."");
            // Windows refuses the shell's own token here with access denied; a primary copy that can
            // adjust its session and defaults is what CreateProcessWithToken accepts.
            if (!DuplicateTokenEx(token, 0x18B, IntPtr.Zero, 2, 1, out primary)) throw new Win32Exception(Marshal.GetLastWin32Error());
            if (!CreateEnvironmentBlock(out environment, primary, false)) throw new Win32Exception(Marshal.GetLastWin32Error());
            var startup = new StartupInfo(); startup.Size = Marshal.SizeOf(typeof(StartupInfo)); startup.Desktop = @""winsta0\default"";
            ProcessInfo info;
            if (!CreateProcessWithToken(primary, 0, target, new StringBuilder(Quote(target) + "" "" + arguments), 0x400, environment, Path.GetDirectoryName(target), ref startup, out info))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            CloseHandle(info.Thread); CloseHandle(info.Process);
        } finally {
            if (environment != IntPtr.Zero) DestroyEnvironmentBlock(environment);
            if (primary != IntPtr.Zero) CloseHandle(primary);
            if (token != IntPtr.Zero) CloseHandle(token);
            CloseHandle(processHandle);
        }
    }
    public static uint ConsoleSession() { return WTSGetActiveConsoleSessionId(); }
    public static string SessionUser(int session) {
        IntPtr user = IntPtr.Zero, domain = IntPtr.Zero;
        int size;
        try {
            if (session <= 0 || !WTSQuerySessionInformation(IntPtr.Zero, session, 5, out user, out size)) throw new IOException(""The interactive session user is unavailable."");
            string name = Marshal.PtrToStringUni(user);
            if (string.IsNullOrEmpty(name) || !WTSQuerySessionInformation(IntPtr.Zero, session, 7, out domain, out size)) throw new IOException(""The interactive session identity is unavailable."");
            string authority = Marshal.PtrToStringUni(domain);
            return ((SecurityIdentifier)new NTAccount(authority, name).Translate(typeof(SecurityIdentifier))).Value;
        } finally { if (user != IntPtr.Zero) WTSFreeMemory(user); if (domain != IntPtr.Zero) WTSFreeMemory(domain); }
    }
    public static void RequireInteractiveUser(string sid, int session) {
        using (var identity = WindowsIdentity.GetCurrent()) {
            int elevation, returned;
            if (session <= 0 || Process.GetCurrentProcess().SessionId != session || identity.User == null ||
                !identity.User.Value.Equals(sid, StringComparison.OrdinalIgnoreCase) ||
                !GetTokenInformation(identity.Token, 20, out elevation, sizeof(int), out returned) || returned != sizeof(int) || elevation != 0)
                throw new IOException(""The deferred launch identity, session or integrity no longer matches the intended desktop."");
        }
    }
    public static void ReportLaunchFailure(string message) {
        try {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ""KillerPDF"", ""Updates"");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, ""relaunch-failure-"" + Guid.NewGuid().ToString(""N"") + "".txt"");
            using (var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
            using (var writer = new StreamWriter(file)) writer.WriteLine(message);
        } catch { Console.Error.WriteLine(message); }
    }
    public static string Quote(string value) {
        if (value.IndexOf('""') >= 0 || value.IndexOf('\r') >= 0 || value.IndexOf('\n') >= 0) throw new IOException(""The launch path is invalid."");
        int trailingSlashes = 0;
        for (int i = value.Length - 1; i >= 0 && value[i] == '\\'; i--) trailingSlashes++;
        return ""\"""" + value + new string('\\', trailingSlashes) + ""\"""";
    }
    [StructLayout(LayoutKind.Sequential)] private struct FileInformation {
        public uint Attributes; public System.Runtime.InteropServices.ComTypes.FILETIME Creation, Access, Write;
        public uint Volume, SizeHigh, SizeLow, Links, IndexHigh, IndexLow;
    }
    [StructLayout(LayoutKind.Sequential)] private struct TrustFile { public uint Size; public IntPtr Path, File, Subject; }
    [StructLayout(LayoutKind.Sequential)] private struct TrustData {
        public uint Size; public IntPtr Policy, Sip; public uint UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File; public uint StateAction; public IntPtr StateData, Url; public uint ProviderFlags, UiContext; public IntPtr SignatureSettings;
    }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct StartupInfo {
        public int Size; public string Reserved; public string Desktop; public string Title;
        public int X, Y, Width, Height, XChars, YChars, Fill, Flags; public short Show, ReservedSize;
        public IntPtr ReservedBytes, Input, Output, Error;
    }
    [StructLayout(LayoutKind.Sequential)] private struct ProcessInfo { public IntPtr Process, Thread; public uint ProcessId, ThreadId; }
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(""kernel32.dll"", EntryPoint = ""CreateFileW"", CharSet = CharSet.Unicode, SetLastError = true)] private static extern SafeFileHandle CreateFile(string path, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(""kernel32.dll"", SetLastError = true)] private static extern bool GetFileInformationByHandle(SafeFileHandle file, out FileInformation information);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(""wintrust.dll"", ExactSpelling = true, CharSet = CharSet.Unicode)] private static extern uint WinVerifyTrust(IntPtr window, ref Guid action, IntPtr data);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(""kernel32.dll"")] private static extern uint WTSGetActiveConsoleSessionId();
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(""wtsapi32.dll"", EntryPoint = ""WTSQuerySessionInformationW"", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool WTSQuerySessionInformation(IntPtr server, int session, int information, out IntPtr buffer, out int bytes);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(""wtsapi32.dll"")] private static extern void WTSFreeMemory(IntPtr buffer);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(""user32.dll"")] private static extern IntPtr GetShellWindow();
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(""user32.dll"", SetLastError = true)] private static extern uint GetWindowThreadProcessId(IntPtr window, out uint pid);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(""kernel32.dll"", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, uint pid);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(""kernel32.dll"")] private static extern bool CloseHandle(IntPtr handle);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(""advapi32.dll"", SetLastError = true)] private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(""advapi32.dll"", SetLastError = true)] private static extern bool DuplicateTokenEx(IntPtr token, uint access, IntPtr attributes, int impersonation, int type, out IntPtr duplicate);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(""advapi32.dll"", SetLastError = true)] private static extern bool GetTokenInformation(IntPtr token, int kind, out int value, int length, out int returned);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(""userenv.dll"", SetLastError = true)] private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(""userenv.dll"")] private static extern bool DestroyEnvironmentBlock(IntPtr environment);
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)] [DllImport(""advapi32.dll"", EntryPoint = ""CreateProcessWithTokenW"", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool CreateProcessWithToken(IntPtr token, uint flags, string application, StringBuilder command, uint creation, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInfo process);
}
'@
if ($null -ne $killerTemp) {
    $killerDll = Join-Path $killerTemp 'guard.dll'
    Add-Type -TypeDefinition $killerGuardCode -OutputAssembly $killerDll
    $script:killerDeferredAssembly = [IO.File]::ReadAllBytes($killerDll)
    $null = [Reflection.Assembly]::Load($script:killerDeferredAssembly)
}
else { Add-Type -TypeDefinition $killerGuardCode }
} finally {
    $env:TMP = $killerSaved[0]; $env:TEMP = $killerSaved[1]
    if ($null -ne $killerTemp) { Remove-Item -LiteralPath $killerTemp -Recurse -Force -ErrorAction SilentlyContinue }
}
}
# The registration date of the reopen task, in Task Scheduler's own ISO form and the local time its
# sweep reads it back in.
function New-KillerUpdateTaskDate { (Get-Date).ToString('s') }
# A task registered within five minutes belongs to a helper that has not started it yet. A blank or
# unreadable date counts as old, so one odd task cannot stay forever.
function Test-KillerUpdateTaskRecent {
    param($date, $now)
    $parsed = [DateTime]::MinValue
    if (-not [DateTime]::TryParse([string]$date, [Globalization.CultureInfo]::InvariantCulture, [Globalization.DateTimeStyles]::None, [ref]$parsed)) { return $false }
    return (($now - $parsed) -lt [TimeSpan]::FromMinutes(5))
}
function Invoke-KillerDeferredLaunch {
    param($plan)
    $parents = $null; $image = $null
    try {
        [KillerUpdateGuard]::RequireInteractiveUser($plan.Sid, $plan.Session)
        $parents = [KillerUpdateGuard]::PinParents($plan.Target)
        $image = [KillerUpdateGuard]::OpenImage($plan.Target)
        $hash = [Security.Cryptography.SHA256]::Create()
        try { $actual = [BitConverter]::ToString($hash.ComputeHash($image)).Replace('-', '') }
        finally { $hash.Dispose() }
        if ($actual -ne $plan.Hash -or -not [KillerUpdateGuard]::Publisher($plan.Target, $plan.Thumb, $plan.Signer)) {
            throw 'The deferred launch image no longer matches its verified hash and publisher.'
        }
        [KillerUpdateGuard]::RequireInteractiveUser($plan.Sid, $plan.Session)
        [KillerUpdateGuard]::Launch($plan.Target, $plan.Reopen, $false)
    }
    catch { [KillerUpdateGuard]::ReportLaunchFailure('Automatic update relaunch failed: ' + $_.Exception.Message); throw }
    finally { if ($null -ne $image) { $image.Dispose() }; if ($null -ne $parents) { $parents.Dispose() } }
}
# Reopens the updated app for the person at this desktop. Someone who elevated with another
# administrator's account has no shell token this helper can use, and that account must never
# start the app itself, so a one-time task for the Users group starts it in this session, as
# whoever is signed in there and at normal rights. Task Scheduler needs no password for that.
function Start-KillerUpdatedApp {
    param($target, $reopen, $elevated, $thumb, $signer, $report, $expectedHash)
    $parents = [KillerUpdateGuard]::PinParents($target)
    $image = $null
    try {
        $image = [KillerUpdateGuard]::OpenImage($target)
        if (-not [KillerUpdateGuard]::Publisher($target, $thumb, $signer)) { throw 'The relaunch target publisher is invalid.' }
        $hash = [Security.Cryptography.SHA256]::Create()
        try { $digest = [BitConverter]::ToString($hash.ComputeHash($image)).Replace('-', '') } finally { $hash.Dispose() }
        if ($expectedHash -and $digest -ne $expectedHash) { throw 'The relaunch target no longer matches the selected image.' }
        try { [KillerUpdateGuard]::Launch($target, $reopen, $elevated); return }
        catch { if (-not $elevated) { throw } }
    }
    finally { if ($null -ne $image) { $image.Dispose() }; $parents.Dispose() }
    $session = [Diagnostics.Process]::GetCurrentProcess().SessionId
    if ($session -eq 0) { $session = [KillerUpdateGuard]::ConsoleSession() }
    $sid = [KillerUpdateGuard]::SessionUser($session)
    if ($null -eq $script:killerDeferredAssembly) { throw 'The protected deferred launch verifier is unavailable.' }
    $data = @{ Target=$target; Reopen=$reopen; Hash=$digest; Thumb=$thumb; Signer=$signer; Sid=$sid; Session=$session }
    $json = [Convert]::ToBase64String([Text.Encoding]::UTF8.GetBytes(($data | ConvertTo-Json -Compress)))
    $assembly = [Convert]::ToBase64String($script:killerDeferredAssembly)
    # Only immutable task arguments cross the queue. The normal-user action loads verified code
    # from those bytes, never from a writable compiler directory or a staged script path.
    $body = '$ErrorActionPreference=""Stop"";$null=[Reflection.Assembly]::Load([Convert]::FromBase64String(''' + $assembly + '''));' +
        '$plan=[Text.Encoding]::UTF8.GetString([Convert]::FromBase64String(''' + $json + '''))|ConvertFrom-Json;' +
        '& {' + ${function:Invoke-KillerDeferredLaunch}.ToString() + '} $plan'
    $buffer = [IO.MemoryStream]::new()
    $gzip = [IO.Compression.GZipStream]::new($buffer, [IO.Compression.CompressionLevel]::Optimal, $true)
    try { $bytes = [Text.Encoding]::UTF8.GetBytes($body); $gzip.Write($bytes, 0, $bytes.Length) } finally { $gzip.Dispose() }
    try { $payload = [Convert]::ToBase64String($buffer.ToArray()) } finally { $buffer.Dispose() }
    $bootstrap = '$env:KillerOriginalPSModulePath=$env:PSModulePath;$env:PSModulePath=[IO.Path]::Combine($PSHOME,''Modules'');$stream=[IO.MemoryStream]::new([Convert]::FromBase64String(''' + $payload +
        '''));$reader=[IO.StreamReader]::new([IO.Compression.GZipStream]::new($stream,[IO.Compression.CompressionMode]::Decompress));try{&([scriptblock]::Create($reader.ReadToEnd()))}finally{$reader.Dispose();$stream.Dispose()}'
    $arguments = '-NoLogo -NoProfile -NonInteractive -Command ""' + $bootstrap + '""'
    if ($arguments.Length -gt 28000) { throw 'The deferred launch verifier exceeds its command margin.' }
    $name = '__KILLER_TASK_PREFIX__' + [Guid]::NewGuid().ToString('N')
    $service = New-Object -ComObject Schedule.Service
    $service.Connect()
    $folder = $service.GetFolder('')
    foreach ($old in @($folder.GetTasks(1))) {
        if ($old.Name -notlike '__KILLER_TASK_PREFIX__*') { continue }
        try {
            if ($old.State -notin @(1, 3)) { continue }
            $registeredOn = $old.Definition.RegistrationInfo.Date
            if (Test-KillerUpdateTaskRecent $registeredOn (Get-Date)) { continue }
            $active = $false
            foreach ($running in @($old.GetInstances(0))) {
                $running.Refresh()
                if ($running.State -ne 3) { $active = $true; break }
            }
            if ($active -or $old.State -notin @(1, 3)) { continue }
            $folder.DeleteTask($old.Name, 0)
        }
        catch { }
    }
    $task = $service.NewTask(0)
    $task.RegistrationInfo.Date = New-KillerUpdateTaskDate
    $task.Settings.Hidden = $true
    $task.Settings.DisallowStartIfOnBatteries = $false
    $task.Settings.StopIfGoingOnBatteries = $false
    $task.Settings.ExecutionTimeLimit = 'PT0S'
    $task.Principal.GroupId = 'S-1-5-32-545'
    $task.Principal.RunLevel = 0
    $action = $task.Actions.Create(0)
    $action.Path = [IO.Path]::Combine([Environment]::SystemDirectory, 'WindowsPowerShell\v1.0\powershell.exe')
    $action.WorkingDirectory = [Environment]::SystemDirectory
    $action.Arguments = $arguments
    # TASK_DONT_ADD_PRINCIPAL_ACE keeps the Users principal from changing the immutable action.
    $registered = $folder.RegisterTaskDefinition($name, $task, 18, $null, $null, 4, 'O:BAG:BAD:P(A;;GA;;;SY)(A;;GA;;;BA)')
    $security = [Security.AccessControl.RawSecurityDescriptor]::new($registered.GetSecurityDescriptor(5))
    $identities = @()
    if ($security.Owner.Value -ne 'S-1-5-32-544' -or
        ($security.ControlFlags -band [Security.AccessControl.ControlFlags]::DiscretionaryAclProtected) -eq 0 -or
        $null -eq $security.DiscretionaryAcl -or $security.DiscretionaryAcl.Count -ne 2) { throw 'The deferred task security did not match its protected definition.' }
    foreach ($ace in $security.DiscretionaryAcl) {
        if ($ace.AceQualifier -ne [Security.AccessControl.AceQualifier]::AccessAllowed -or $ace.AceFlags -ne 0 -or
            $ace.AccessMask -notin @(268435456, 2032127) -or $ace.SecurityIdentifier.Value -notin @('S-1-5-18', 'S-1-5-32-544')) {
            throw 'The deferred task has unexpected access permissions.'
        }
        $identities += $ace.SecurityIdentifier.Value
    }
    if (@($identities | Select-Object -Unique).Count -ne 2) { throw 'The deferred task is missing a required owner permission.' }
    $instance = $null
    $state = 0
    try {
        $instance = $registered.RunEx($null, 4, $session, $null)
        if ($null -eq $instance) { throw 'Task Scheduler returned no deferred launch instance.' }
        try { $instance.Refresh(); $state = $instance.State } catch { $state = 0 }
        for ($wait = 0; $wait -lt 600 -and $state -eq 2; $wait++) {
            Start-Sleep -Milliseconds 100
            try { $instance.Refresh(); $state = $instance.State } catch { $state = 0 }
        }
        if ($report) {
            $reportStream = $null
            try {
                $reportStream = [IO.File]::Open($report, [IO.FileMode]::Open, [IO.FileAccess]::Write, [IO.FileShare]::Read)
                $status = if ($state -eq 2) { 'queued' } elseif ($state -eq 4) { 'running' } elseif ($state -eq 3) { 'completed' } else { 'unavailable' }
                $bytes = [Text.Encoding]::UTF8.GetBytes([Environment]::NewLine + 'Automatic relaunch helper state: ' + $status + '. Task: ' + $name + '. This state does not confirm application startup. Failure details are saved in the desktop user''s LocalAppData\KillerPDF\Updates folder.')
                $null = $reportStream.Seek(0, [IO.SeekOrigin]::End)
                $reportStream.Write($bytes, 0, $bytes.Length)
            }
            catch [IO.FileNotFoundException] { }
            finally { if ($null -ne $reportStream) { $reportStream.Dispose() } }
        }
    }
    finally { if ($state -notin @(2, 4) -and $registered.State -ne 2 -and $registered.State -ne 4) { $folder.DeleteTask($name, 0) } }
}";

    // Replaces the installed application by staging a verified image beside the target and
    // renaming over it with File.Replace; the backup is restored when the published image fails
    // its checks, and removed once the update is complete.
    private const string Function = @"$ErrorActionPreference = 'Stop'
function Invoke-UpdateImagePublication {
    param($plan, $ops)
    $stageVerified = $false
    $published = $false
    $unverified = $false
    $parents = $null
    $image = $null
    $warning = $null
    $captureNote = ''
    try {
        # The installed copy's identity is captured first, so whatever happens to the download
        # (quarantined, removed, changed) the helper can still reopen the copy that is installed.
        if ($ops.ContainsKey('CaptureOriginal')) {
            & $ops.CaptureOriginal $plan
            if ((& $ops.Exists $plan.Target) -and -not ($plan.OriginalHash.Length -eq 64 -and $plan.OriginalThumb.Length -eq 40)) {
                $captureNote = 'The identity of the installed copy could not be captured, so it will not be reopened automatically.'
            }
        }
        # The download and the staged copy are each held open against writers, renames and
        # deletion while their hash and publisher signature are checked (Killendar's helper checks).
        $hold = & $ops.OpenImage $plan.Download
        try {
            $bytes = & $ops.Read $plan.Download
            if ((& $ops.Hash $bytes) -ne $plan.Hash) { throw 'The download no longer matches its verified SHA-256.' }
            if (-not (& $ops.Publisher $plan.Download $plan)) { throw 'The downloaded update is not signed by the publisher.' }
        }
        finally { $hold.Dispose() }
        $parents = & $ops.PinParents $plan.Target
        & $ops.Stage $plan.Staged $bytes
        $hold = & $ops.OpenImage $plan.Staged
        try {
            if ((& $ops.HashStream $hold) -ne $plan.Hash) { throw 'The staged image failed SHA-256 verification.' }
            if (-not (& $ops.Publisher $plan.Staged $plan)) { throw 'The staged update is not signed by the publisher.' }
        }
        finally { $hold.Dispose() }
        $stageVerified = $true
        if (& $ops.Exists $plan.Target) {
            & $ops.PrepareTarget $plan.Target
            & $ops.Replace $plan.Staged $plan.Target $plan.Backup
        }
        else { & $ops.Move $plan.Staged $plan.Target }
        # From here the target holds an image nothing has checked yet; a failure puts the backup back.
        $unverified = $true
        $image = & $ops.OpenImage $plan.Target
        if ((& $ops.HashStream $image) -ne $plan.Hash) { throw 'The published image failed SHA-256 verification.' }
        if (-not (& $ops.Publisher $plan.Target $plan)) { throw 'The published image is not signed by the publisher.' }
        $unverified = $false
        $published = $true
        # The verified image is in place. Recording its version in the registry is bookkeeping, and
        # failing to do it must not undo the update: the cleanup and the relaunch below still run.
        try { & $ops.Metadata $plan }
        catch { $warning = 'The update was applied, but its version could not be recorded in the registry: ' + $_.Exception.ToString() }
    }
    catch {
        $failure = $_.Exception.ToString()
        $restoration = ''
        if ($unverified) {
            # The published image failed its checks. It is released, then replaced by the backup (or
            # removed when there was none), and the relaunch below is skipped unless that worked.
            $plan.Unsafe = $true
            try {
                if ($null -ne $image) { $image.Dispose(); $image = $null }
                if (& $ops.Exists $plan.Backup) { & $ops.Restore $plan.Backup $plan.Target $plan.Restore }
                else { & $ops.Retry { & $ops.Delete $plan.Target } }
                $plan.Unsafe = $false
            }
            catch { $restoration += [Environment]::NewLine + 'Restoration failed: ' + $_.Exception.ToString() }
        }
        try {
            if (!(& $ops.Exists $plan.Target) -and (& $ops.Exists $plan.Backup)) {
                & $ops.Restore $plan.Backup $plan.Target $plan.Restore
            }
        }
        catch { $restoration += [Environment]::NewLine + 'Restoration failed: ' + $_.Exception.ToString() }
        # Without a captured identity the installed copy is reopened only when it is the verified image, as recovery
        # decides, so the note is left out when it will be.
        if ($captureNote.Length -gt 0) {
            $reopens = $false
            try {
                if (& $ops.Exists $plan.Target) {
                    $probe = & $ops.OpenImage $plan.Target
                    try { $reopens = ((& $ops.HashStream $probe) -eq $plan.Hash) } finally { $probe.Dispose() }
                }
            }
            catch { }
            if (-not $reopens) { $restoration += [Environment]::NewLine + $captureNote }
        }
        $message = 'Update publication failed: ' + $failure + $restoration + [Environment]::NewLine +
            'Target: ' + $plan.Target + [Environment]::NewLine + 'Download: ' + $plan.Download +
            [Environment]::NewLine + 'Staging path (verified: ' + $stageVerified + '): ' + $plan.Staged +
            [Environment]::NewLine + 'Backup: ' + $plan.Backup + [Environment]::NewLine + 'Restoration path: ' + $plan.Restore +
            [Environment]::NewLine + 'Report: ' + $plan.Report + [Environment]::NewLine + 'Manual download: ' + $plan.Releases
        try { & $ops.Report $plan.Report $message } catch { [Console]::Error.WriteLine($message) }
        return $false
    }
    finally {
        if (-not $published) {
            if ($null -ne $image) { $image.Dispose() }
            if ($null -ne $parents) { $parents.Dispose() }
        }
    }
    # A warning replaces the report's text and the report stays; otherwise it goes with the rest.
    $leftovers = @($plan.Download, $plan.Staged, $plan.Backup, $plan.Restore)
    if ($null -ne $warning) {
        try { & $ops.Report $plan.Report ($warning + [Environment]::NewLine + 'Target: ' + $plan.Target + [Environment]::NewLine + 'Manual download: ' + $plan.Releases) } catch { }
    }
    else { $leftovers += $plan.Report }
    foreach ($path in $leftovers) {
        try { & $ops.Delete $path } catch { }
    }
    # Reopening comes after the update is complete and cleaned up. It can fail on its own (an
    # administrator from another account, no desktop), and that must never report a finished
    # update as failed or leave its backup behind (2026-10-28 review, DEP-002). The verified image
    # and its parents stay held until the launch has created a process or definitively failed.
    try { & $ops.Relaunch $plan }
    catch { try { & $ops.Report $plan.Report ('Update completed, but automatic relaunch failed: ' + $_.Exception.Message) } catch { } }
    finally {
        $image.Dispose()
        $parents.Dispose()
    }
    return $true
}
";

    /// <summary>
    /// Read wraps its array with the leading comma, so PowerShell returns the byte[] whole instead
    /// of unrolling it. Hash and HashStream give 64 upper-case hex digits without dashes;
    /// HashStream rewinds to position 0 so one held stream can be hashed again. Replace hashes both
    /// files first and retries the swap only while both still exist unchanged and no backup has
    /// appeared. Retry makes up to ten attempts, waiting one second between, and only on Win32
    /// codes 32 or 33 taken from the low 16 bits of the base exception's HResult.
    /// </summary>
    private const string Operations = @"$ops = @{
    Read = { param($path) ,([IO.File]::ReadAllBytes($path)) }
    Hash = { param($bytes)
        $hash = [Security.Cryptography.SHA256]::Create()
        try { [BitConverter]::ToString($hash.ComputeHash([byte[]]$bytes)).Replace('-', '') }
        finally { $hash.Dispose() }
    }
    HashStream = { param($stream)
        $hash = [Security.Cryptography.SHA256]::Create()
        try { $stream.Position = 0; [BitConverter]::ToString($hash.ComputeHash($stream)).Replace('-', '') }
        finally { $hash.Dispose() }
    }
    PinParents = { param($target) [KillerUpdateGuard]::PinParents($target) }
    OpenImage = { param($path) [KillerUpdateGuard]::OpenImage($path) }
    Publisher = { param($path, $plan) [KillerUpdateGuard]::Publisher($path, $plan.Thumb, $plan.Signer) }
    Stage = { param($path, $bytes)
        $stream = New-Object IO.FileStream($path, [IO.FileMode]::CreateNew, [IO.FileAccess]::Write,
            [IO.FileShare]::None, 65536, [IO.FileOptions]::WriteThrough)
        try { $stream.Write($bytes, 0, $bytes.Length); $stream.Flush($true) }
        finally { $stream.Dispose() }
    }
    Exists = { param($path) [IO.File]::Exists($path) }
    PrepareTarget = { param($path)
        $attributes = [IO.File]::GetAttributes($path)
        if (($attributes -band [IO.FileAttributes]::ReparsePoint) -ne 0) { throw 'The publication target is redirected.' }
        if (($attributes -band [IO.FileAttributes]::ReadOnly) -ne 0) {
            [IO.File]::SetAttributes($path, ($attributes -band (-bnot [IO.FileAttributes]::ReadOnly)))
        }
    }
    Replace = { param($source, $target, $backup)
        $originalHash = & $ops.Hash (& $ops.Read $target)
        $replacementHash = & $ops.Hash (& $ops.Read $source)
        & $ops.Retry { & $ops.Swap $source $target $backup } {
            (& $ops.Exists $source) -and (& $ops.Exists $target) -and -not (& $ops.Exists $backup) -and
            (& $ops.Hash (& $ops.Read $source)) -eq $replacementHash -and (& $ops.Hash (& $ops.Read $target)) -eq $originalHash
        }
    }
    Swap = { param($source, $target, $backup)
        if ($backup) { [IO.File]::Replace($source, $target, $backup) } else { [IO.File]::Replace($source, $target, [NullString]::Value) }
    }
    # Runs an action, trying again for up to ten seconds while another process holds a file it needs
    # (sharing violation 32, lock violation 33); an anti-virus scan or indexer usually lets go in time.
    # The optional check must still hold before and after each wait, or the failure stands.
    Retry = { param($action, $check)
        for ($attempt = 0; $attempt -lt 10; $attempt++) {
            try { & $action; return }
            catch {
                $code = $_.Exception.GetBaseException().HResult -band 65535
                if ($attempt -ge 9 -or $code -notin @(32, 33)) { throw }
                if ($check -and -not (& $check)) { throw }
                Start-Sleep -Seconds 1
                if ($check -and -not (& $check)) { throw }
            }
        }
    }
    Move = { param($source, $target) [IO.File]::Move($source, $target) }
    Restore = { param($backup, $target, $restore)
        $bytes = & $ops.Read $backup
        $expected = & $ops.Hash $bytes
        # A file left at the restoration path by an earlier attempt would make the new one fail (CreateNew).
        if (& $ops.Exists $restore) { & $ops.Retry { & $ops.Delete $restore } }
        & $ops.Stage $restore $bytes
        if ((& $ops.Hash (& $ops.Read $restore)) -ne $expected) { throw 'The restoration image failed SHA-256 verification.' }
        if (& $ops.Exists $target) { & $ops.Retry { & $ops.Swap $restore $target $null } }
        else { & $ops.Retry { & $ops.Move $restore $target } }
    }
    Report = { param($path, $message) [IO.File]::WriteAllText($path, $message) }
    ShowReport = { param($path)
        $start = New-Object Diagnostics.ProcessStartInfo
        $start.UseShellExecute = $true
        $start.FileName = Join-Path ([Environment]::SystemDirectory) 'notepad.exe'
        $start.Arguments = '""' + $path + '""'
        $process = [Diagnostics.Process]::Start($start)
        if ($null -eq $process) { throw 'The update recovery report did not open.' }
        $process.Dispose()
    }
    Delete = { param($path) [IO.File]::Delete($path) }
    Metadata = { param($plan)
        if ($plan.Version.Length -eq 0 -or $plan.Hive.Length -eq 0) { return }
        if ($plan.Hive -eq 'HKLM') { $root = [Microsoft.Win32.Registry]::LocalMachine }
        elseif ($plan.Hive -eq 'HKCU') { $root = [Microsoft.Win32.Registry]::CurrentUser }
        else { throw 'The update registry scope is invalid.' }
        foreach ($keyPath in @(('Software\Microsoft\Windows\CurrentVersion\Uninstall\' + $plan.DisplayName),
            ('Software\' + $plan.DisplayName))) {
            $key = $root.CreateSubKey($keyPath)
            try {
                if ($keyPath.Contains('Uninstall')) {
                    $key.SetValue('DisplayVersion', $plan.Version)
                    $key.SetValue('Publisher', 'Alex Example')
                }
                else { $key.SetValue('Version', $plan.Version) }
            }
            finally { if ($null -ne $key) { $key.Dispose() } }
        }
    }
    Relaunch = { param($plan)
        Start-KillerUpdatedApp $plan.Target $plan.Reopen $plan.Elevated $plan.Thumb $plan.Signer $plan.Report $plan.Hash
    }
    VerifiedTargetThumb = { param($path, $signer)
        $thumb = ''; $subject = ''
        if (-not [KillerUpdateGuard]::Signature($path, [ref]$thumb, [ref]$subject) -or
            -not [KillerUpdateGuard]::Publisher($path, $thumb, $signer)) {
            throw 'The installed application publisher could not be verified.'
        }
        $thumb
    }
    TargetIdentity = { param($plan)
        $parents = & $ops.PinParents $plan.Target
        $image = $null; $transferred = $false
        try {
            $image = & $ops.OpenImage $plan.Target
            $thumb = & $ops.VerifiedTargetThumb $plan.Target $plan.Signer
            if ([string]::IsNullOrEmpty($thumb) -or $thumb.Length -ne 40) { throw 'The target has no verified certificate identity.' }
            $observed = $plan.PSObject.Copy(); $observed.Thumb = $thumb
            if (-not (& $ops.Publisher $plan.Target $observed)) { throw 'The target publisher changed during identity capture.' }
            $digest = & $ops.HashStream $image
            $identity = [pscustomobject]@{Hash=$digest; Thumb=$thumb; Parents=$parents; Image=$image}
            $transferred = $true
            $identity
        }
        finally {
            if (-not $transferred) {
                if ($null -ne $image) { $image.Dispose() }
                $parents.Dispose()
            }
        }
    }
    CaptureOriginal = { param($plan)
        $identity = $null
        try {
            if ($plan.OriginalHash.Length -eq 64 -and $plan.OriginalThumb.Length -eq 40) { return }
            if (-not (& $ops.Exists $plan.Target)) { return }
            $identity = & $ops.TargetIdentity $plan
            $plan.OriginalHash = $identity.Hash
            $plan.OriginalThumb = $identity.Thumb
        }
        catch { }
        finally {
            if ($null -ne $identity) { $identity.Image.Dispose(); $identity.Parents.Dispose() }
        }
    }
    RelaunchInstalled = { param($plan)
        $identity = & $ops.TargetIdentity $plan
        try {
            $installed = $plan.PSObject.Copy()
            $installed.Hash = $identity.Hash; $installed.Thumb = $identity.Thumb
            & $ops.Relaunch $installed
        }
        finally { $identity.Image.Dispose(); $identity.Parents.Dispose() }
    }
    Recover = { param($plan)
        $recovery = $plan.PSObject.Copy()
        $parents = & $ops.PinParents $plan.Target
        $image = $null
        try {
            $image = & $ops.OpenImage $plan.Target
            $digest = & $ops.HashStream $image
            if ($plan.OriginalHash.Length -eq 64 -and $plan.OriginalThumb.Length -eq 40 -and $digest -eq $plan.OriginalHash) {
                $recovery.Thumb = $plan.OriginalThumb
            }
            elseif (-not $plan.IsInstaller -and $digest -eq $plan.Hash) { $recovery.Thumb = $plan.Thumb }
            else { throw 'The installed target does not match a verified recovery identity.' }
            $recovery.Hash = $digest
            if (-not (& $ops.Publisher $plan.Target $recovery)) { throw 'The recovery target publisher is invalid.' }
            & $ops.Relaunch $recovery
        }
        finally { if ($null -ne $image) { $image.Dispose() }; $parents.Dispose() }
    }
}";

    // Runs the verified installer instead of publishing the image itself. After a successful
    // install the installed application is reopened; after a failure the existing copy is.
    private const string InstallerFunction = @"$ErrorActionPreference = 'Stop'
function Invoke-UpdateInstaller {
    param($plan, $ops)
    $stage = $null
    $hold = $null
    $installed = $false
    $failed = $false
    try {
        if ($ops.ContainsKey('CaptureOriginal')) { & $ops.CaptureOriginal $plan }
        $source = & $ops.OpenImage $plan.Download
        try {
            $bytes = & $ops.Read $plan.Download
            if ((& $ops.Hash $bytes) -ne $plan.Hash) { throw 'The download no longer matches its verified SHA-256.' }
            if (-not (& $ops.Publisher $plan.Download $plan)) { throw 'The downloaded installer is not signed by the publisher.' }
        }
        finally { $source.Dispose() }
        $stage = & $ops.StageFolder $plan
        $staged = Join-Path $stage $plan.Setup
        & $ops.Stage $staged $bytes
        # From here until the installer exits, nothing can write, rename or delete the staged image.
        $hold = & $ops.OpenImage $staged
        if ((& $ops.HashStream $hold) -ne $plan.Hash) { throw 'The staged installer failed SHA-256 verification.' }
        if (-not (& $ops.Publisher $staged $plan)) { throw 'The staged installer is not signed by the publisher.' }
        $code = & $ops.Run $staged $plan.Arguments
        if ($code -ne 0) { throw ('The installer exited with code ' + $code + '.') }
        $installed = $true
    }
    catch {
        $message = 'Update installation failed: ' + $_.Exception.Message + [Environment]::NewLine + 'Download: ' + $plan.Download +
            [Environment]::NewLine + 'Manual download: ' + $plan.Releases
        try { & $ops.Report $plan.Report $message } catch { [Console]::Error.WriteLine($message) }
        try { & $ops.Releases $plan.Releases } catch { }
        $failed = $true
    }
    finally {
        if ($null -ne $hold) { $hold.Dispose() }
        if ($null -ne $stage) { try { [IO.Directory]::Delete($stage, $true) } catch { } }
        # A failed install keeps the download its report names for recovery.
        if ($installed) { try { [IO.File]::Delete($plan.Download) } catch { } }
    }
    # A failed install leaves the installed copy as it was, so it is reopened rather than leaving the app closed.
    if ($failed) {
        if (& $ops.Exists $plan.Target) { try { & $ops.Recover $plan } catch { } }
        return $false
    }
    try { & $ops.RelaunchInstalled $plan }
    catch { try { & $ops.Report $plan.Report ('Update completed, but automatic relaunch failed: ' + $_.Exception.Message) } catch { } }
    return $true
}
";

    /// <summary>
    /// Adds the installer-only entries to the existing $ops, so it must follow Operations.
    /// StageFolder creates a fresh GUID-named folder under StageRoot; for an elevated helper its
    /// protected ACL gives SYSTEM and Administrators full control and Users only read and execute,
    /// and pinning a path inside it checks that no folder in its chain is a link before the handles
    /// are released. Run waits for the installer and returns its exit code. Releases reads $plan
    /// from the script scope and opens the releases page only when the helper is not elevated.
    /// </summary>
    private const string InstallerOperations = @"$ops.StageFolder = { param($plan)
    $path = Join-Path $plan.StageRoot ([Guid]::NewGuid().ToString('N'))
    if ([IO.Directory]::Exists($path)) { throw 'The staging folder already exists.' }
    [void][IO.Directory]::CreateDirectory($plan.StageRoot)
    if ($plan.Elevated) {
        # Only SYSTEM and Administrators may change what an elevated helper is about to run.
        $security = New-Object Security.AccessControl.DirectorySecurity
        $security.SetAccessRuleProtection($true, $false)
        foreach ($rule in @(@('S-1-5-18', 'FullControl'), @('S-1-5-32-544', 'FullControl'), @('S-1-5-32-545', 'ReadAndExecute'))) {
            $security.AddAccessRule((New-Object Security.AccessControl.FileSystemAccessRule(
                (New-Object Security.Principal.SecurityIdentifier($rule[0])), $rule[1], 'ContainerInherit, ObjectInherit', 'None', 'Allow')))
        }
        [void][IO.Directory]::CreateDirectory($path, $security)
    }
    else { [void][IO.Directory]::CreateDirectory($path) }
    $guard = [KillerUpdateGuard]::PinParents((Join-Path $path 'x'))
    $guard.Dispose()
    $path
}
$ops.Run = { param($path, $arguments)
    $start = New-Object Diagnostics.ProcessStartInfo
    $start.FileName = $path
    $start.Arguments = $arguments
    $start.UseShellExecute = $false
    $start.WorkingDirectory = [IO.Path]::GetDirectoryName($path)
    $process = [Diagnostics.Process]::Start($start)
    if ($null -eq $process) { throw 'The installer did not start.' }
    try { $process.WaitForExit(); $process.ExitCode } finally { $process.Dispose() }
}
$ops.Releases = { param($url)
    if ($plan.Elevated) { return }
    Start-Process $url
}";

    /// <summary>
    /// Returns a helper script that runs a verified installer rather than replacing the image
    /// itself. Unlike Script it writes no report up front, includes the guard without the
    /// non-elevated fallback, and leaves OriginalHash and OriginalThumb empty so CaptureOriginal
    /// reads the installed copy named by relaunch. The remembered entry must exist for download, or
    /// InvalidDataException is thrown.
    /// </summary>
    internal static string Installer(string download, string arguments, bool elevated, string relaunch, string stageRoot, string releasesUrl,
        string? overrides = null)
    {
        // Normalised as in RememberVerified so the lookup finds the same key.
        download = Path.GetFullPath(download);
        if (!VerifiedHashes.TryGetValue(download, out var verified))
            throw new InvalidDataException("This update has no retained verification hash. Download retained at: " + download);
        // Starts with InstallerFunction, which defines Invoke-UpdateInstaller under the Stop
        // preference; the plan and helpers follow it.
        var script = new StringBuilder(InstallerFunction);
        script.AppendLine("$plan = [pscustomobject]@{");
        Value(script, "Download", download);
        // Upper-cased to match BitConverter's hex output, though PowerShell's -ne would match
        // either case.
        Value(script, "Hash", verified.Sha256.ToUpperInvariant());
        // Publisher requires this text in the certificate subject, as in Script.
        Value(script, "Signer", "Alex Example");
        Value(script, "Thumb", verified.SignerThumbprint);
        // Passed unchanged to the installer as its command line by $ops.Run.
        Value(script, "Arguments", arguments);
        // File name joined to the fresh staging folder; the installer is written and run under
        // this name.
        Value(script, "Setup", "KillerPDF-Setup.exe");
        // Target here is the installed application to reopen, not a file being written;
        // CaptureOriginal, Recover and RelaunchInstalled all act on it.
        Value(script, "Target", Path.GetFullPath(relaunch));
        Value(script, "Reopen", UpdateService.RelaunchArgument);
        // Parent of the per-run staging folders made by StageFolder, which deletes its folder
        // after the installer finishes or fails.
        Value(script, "StageRoot", Path.GetFullPath(stageRoot));
        // Also opened by $ops.Releases after a failed install when the helper is not elevated.
        Value(script, "Releases", releasesUrl);
        // Unlike Script's report this one is written only on failure, and the failed download is
        // kept beside it.
        Value(script, "Report", download + ".update-failure.txt");
        Value(script, "OriginalHash", "");
        Value(script, "OriginalThumb", "");
        // With IsInstaller true, Recover reopens the target only when it matches the captured
        // original, because Hash here is the installer's, not the application's.
        script.AppendLine("IsInstaller = $true");
        // Elevated also decides whether StageFolder protects the staging folder and whether
        // Releases opens the browser.
        script.AppendLine("Elevated = " + (elevated ? "$true" : "$false")).AppendLine("}");
        // Appended bare: unlike Script there is no fallback, so under the Stop preference a guard
        // that fails to load ends the script before the download is touched.
        script.AppendLine(Guard);
        // The shared operations come before the installer ones, which add entries to the $ops they
        // define.
        script.AppendLine(Operations);
        script.AppendLine(InstallerOperations);
        // Placed after every $ops entry, so overrides can replace any of them.
        if (overrides != null) script.AppendLine(overrides);
        // No Recover call here; Invoke-UpdateInstaller already reopens the existing copy itself
        // when the install fails.
        script.AppendLine("if (Invoke-UpdateInstaller $plan $ops) { exit 0 } else { exit 1 }");
        return script.ToString();
    }

    // Emits a plan property whose value is UTF-8 and Base64-encoded and decoded by the script
    // itself, so quoting and metacharacters inside the value can never alter the script.
    private static void Value(StringBuilder script, string name, string value)
    {
        // Encodes the value for the plan; for example "a'b" becomes the UTF-8 bytes 61 27 62 and
        // the Base64 text YSdi.
        var encoded = Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        // Base64 uses only letters, digits, +, / and =, none of which ends a single-quoted
        // PowerShell string, so the line reads, for example, Target =
        // [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String('YSdi')) and decodes back to
        // the exact text.
        script.AppendLine(name + " = [Text.Encoding]::UTF8.GetString([Convert]::FromBase64String("
            + "'" + encoded + "'))");
    }
}
