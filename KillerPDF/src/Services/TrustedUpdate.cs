/*
 * Carries a machine-wide update from the running app, through an elevated copy of the same
 * executable, to a separate PowerShell process that replaces the installed image. Start runs in
 * the app. It checks that it is the Program Files copy, hashes the download, writes a recovery
 * note, and relaunches itself with the "runas" verb, passing the download path, hash, version, its
 * own process id and start time, and a staging id. Apply runs in that elevated copy. It re-checks
 * every argument, rehashes the download, copies it into the install folder through Stage, and
 * starts the script built by Publication without waiting for it. That script waits for both
 * earlier processes to exit before replacing the image, and ValidateMachineOwner rejects an
 * install folder whose owner or access rules name accounts outside a fixed SID list.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Security.Cryptography;

namespace KillerPDF.Services;

/// <summary>
/// Continues a machine HKLM update as the explicitly elevated process.
/// It verifies the staged image and hands replacement of the exact installed
/// image to a separate publication helper.
/// </summary>
internal static class TrustedUpdate
{
    /// <summary>
    /// Marks a launch as the elevated helper; ValidateRequest requires it as args[0].
    /// </summary>
    internal const string HelperArgument = "/apply-verified-update";
    /// <summary>
    /// Timeout action passed to Wait inside Publication; because it throws, the script's catch
    /// block appends the failure to the staged recovery report.
    /// </summary>
    private const string Abandoned = "throw 'The app did not close within a minute, so this update was not applied. The staged copy and this report can be deleted.'";

    /// <summary>
    /// Start and Apply both refuse to run unless the current module is KillerPDF.exe in this
    /// folder.
    /// </summary>
    internal static string MachineDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        "KillerPDF");

    /// <summary>
    /// Blocks until the elevated helper exits. A nonzero exit code becomes a Win32Exception and
    /// leaves the download and its recovery note in place; only exit code 0 deletes both. The
    /// helper returns 0 once the publication script has started, not once replacement is done.
    /// </summary>
    internal static void Start(string download, string version, UpdateService.Platform platform)
    {
        var path = Process.GetCurrentProcess().MainModule!.FileName;
        var install = MachineDirectory;
        if (!string.Equals(path, Path.Combine(install, "KillerPDF.exe"), StringComparison.OrdinalIgnoreCase))
            throw new SecurityException("Automatic elevated updates require the protected machine installation. Download retained at: " + download + ". Manual download: " + UpdateService.ReleasesUrl);
        // The handle is disposed only when Start returns, so it spans the owner check and the
        // helper's whole run.
        using var owner = InstallationFiles.PinDirectory(install, true);
        ValidateMachineOwner(install);
        if (!CodeSignature.GetSignerInfo().Item1)
            throw new SecurityException("The installed update helper has no valid signature.");
        // Sent as args[2]; ValidateRequest accepts only exactly 64 hex characters there.
        var expected = UpdateImagePublication.VerifiedHash(download);
        var expectedVersion = NormalizeVersion(version);
        // The "N" format gives 32 hex digits with no hyphens, so the id stays one space-free
        // argument and Apply can re-check it with TryParseExact.
        var stagingId = Guid.NewGuid().ToString("N");
        var staged = Path.Combine(
            install, ".update-" + stagingId + ".exe");
        // Written before elevation, so a declined prompt or a failed helper still leaves the user
        // the paths and the manual download link.
        File.WriteAllText(download + ".recovery.txt",
            "Automatic update completion has not been confirmed." + Environment.NewLine +
            "Download: " + download + Environment.NewLine +
            "Protected staging (not yet verified): " + staged + Environment.NewLine +
            "Protected report: " + staged + ".recovery.txt" + Environment.NewLine +
            "Manual download: " + UpdateService.ReleasesUrl);
        using var own = Process.GetCurrentProcess();
        // Opened with FileShare.Read and held until Start returns, so while the helper runs no
        // other handle can open this executable for writing or deleting.
        using var invoker = new FileStream(
            path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The path goes as Base64 of UTF-16, whose alphabet has no spaces or quotes, so a path
        // like "C:\My Files\x.exe" cannot split into several arguments. The process id is paired
        // with its start time because an id alone can be reused once a process exits.
        var arguments = HelperArgument + " " + Convert.ToBase64String(
            System.Text.Encoding.Unicode.GetBytes(Path.GetFullPath(download))) +
            " " + expected + " " + expectedVersion + " " +
            own.Id.ToString(System.Globalization.CultureInfo.InvariantCulture) + " " +
            own.StartTime.ToUniversalTime().Ticks.ToString(
                System.Globalization.CultureInfo.InvariantCulture) + " " + stagingId;
        // The runas verb needs shell execution, and that raises the elevation prompt.
        var start = new ProcessStartInfo(path, arguments)
        {
            UseShellExecute = true,
            Verb = "runas",
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System)
        };
        // A null process from the platform becomes an IOException.
        using var helper = platform.Start(start) ??
                           throw new IOException("The trusted update helper did not start.");
        helper.WaitForExit();
        if (helper.ExitCode != 0)
            throw new System.ComponentModel.Win32Exception(helper.ExitCode);
        UpdateService.DiscardDownload(download);
        UpdateService.DiscardDownload(download + ".recovery.txt");
    }

#pragma warning disable CA1416 // Machine-update helper; code runs on Windows only.

    /// <summary>Runs only from the elevated UAC-protected execution.</summary>
    internal static int Apply(string[] args)
    {
        // Every failure, including invalid arguments, is written to stderr and turned into the
        // exit code that Start reports.
        try
        {
            string download;
            string expected;
            string version;
            // Stays empty until the first verification sets it; the second verification must then
            // return the same signer.
            string signer = string.Empty;
            // Checks the argument shape before any elevation check or file access.
            ValidateRequest(args);
            if (!TorriTor.Deployment.InstallerExitCodes.IsElevated())
                throw new SecurityException("The machine update operation requires a complete elevated request.");
            var install = MachineDirectory;
            var target = Path.Combine(install, "KillerPDF.exe");
            using var current = Process.GetCurrentProcess();
            if (!string.Equals(
                    current.MainModule!.FileName, target, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("The update helper is not the protected installed application.");
            using var mutex = TorriTor.Deployment.InstallerExitCodes.Acquire("KillerPDF");
            using var owner = InstallationFiles.PinDirectory(install, true);
            using var identity = WindowsIdentity.GetCurrent();
            // The creator owner of this elevated token must also be in the accepted SID list.
            ValidateMachineOwner(install, identity.Owner ??
                throw new SecurityException("The machine staging creator owner is unavailable."));
            // The path is decoded a second time because ValidateRequest discards its own decoded
            // copy.
            download = ReleaseIdentity.RequireLocalFile(
                System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(args[1])));
            expected = args[2];
            version = NormalizeVersion(args[3]);
            if (!Guid.TryParseExact(args[6], "N", out _))
                throw new SecurityException("The update staging identity is invalid.");
            // These parses cannot fail here because ValidateRequest already accepted the same text
            // under the stricter NumberStyles.None.
            var callerPid = int.Parse(args[4], System.Globalization.CultureInfo.InvariantCulture);
            var callerTicks = long.Parse(args[5], System.Globalization.CultureInfo.InvariantCulture);
            // If no process has this id, the lookup throws and the helper exits nonzero. A reused
            // id is rejected because its start time or module path differs.
            using var parent = Process.GetProcessById(callerPid);
            if (parent.StartTime.ToUniversalTime().Ticks != callerTicks ||
                !string.Equals(parent.MainModule?.FileName, target, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("The update owner does not match the installed application.");
            using var downloadHandle = InstallationFiles.PinDirectory(Path.GetDirectoryName(download)!, true);
            // Stays open with FileShare.Read until Apply returns, so the bytes hashed here cannot
            // be rewritten before Stage copies them.
            using var source = new FileStream(download, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The same hasher is reused below for the installed image.
            using var sha = SHA256.Create();
            if (!Hex(sha.ComputeHash(source)).Equals(expected, StringComparison.OrdinalIgnoreCase))
                throw new SecurityException("The update changed after download verification.");
            var staged = Path.Combine(install, ".update-" + args[6] + ".exe");
            // Stage calls this callback first for the download and then for the staged copy. Only
            // the download call records the download as verified.
            Stage(download, staged, expected, image =>
            {
                var value = ReleaseIdentity.Verify(image, version, true);
                if (signer.Length != 0 && !string.Equals(signer, value, StringComparison.OrdinalIgnoreCase))
                    throw new SecurityException("The staged update is not the verified download.");
                signer = value;
                if (image == download)
                    UpdateImagePublication.RememberVerified(download, expected, signer);
            });
            string originalHash;
            string originalSigner;
            // The hash and signer of the image being replaced go to the script, which rehashes the
            // target before replacing it and uses both values when relaunching after a failure.
            using (var original = new FileStream(target, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                originalHash = Hex(sha.ComputeHash(original));
                var originalSignature = CodeSignature.GetSignerInfo(target);
                if (!originalSignature.Item1 ||
                    !CodeSignature.SamePublisher(originalSignature.Item2, "EldaRa"))
                    throw new SecurityException("The installed recovery image publisher is invalid.");
                originalSigner = originalSignature.Item3;
            }
            UpdateImagePublication.RememberVerified(
                staged, expected, signer);
            // The process is started without shell execution, so it inherits this elevated token
            // without a second prompt. It is not waited on, because the script itself waits for
            // this process to exit.
            var helper = Process.Start(Publication(
                staged, target, version, originalHash,
                callerPid, callerTicks, current.Id, current.StartTime.ToUniversalTime().Ticks,
                originalSigner)) ??
                throw new IOException("The immutable publication helper did not start.");
            // Disposing releases only the process handle; the script keeps running.
            helper.Dispose();
            return 0;
        }
        catch (Exception failure)
        {
            Console.Error.WriteLine(failure.Message);
            return TorriTor.Deployment.InstallerExitCodes.FromException(failure);
        }
    }

#pragma warning restore CA1416 // Machine-update helper; code runs on Windows only.

    /// <summary>
    /// Keeps one same-volume staging file across the elevated boundary and
    /// verifies both the download and the staged copy before trusting it.
    /// </summary>
    internal static void Stage(string download, string staged, string expected,
                               Action<string> verifyIdentity)
    {
        // Checks the download's identity before anything is created in the install folder.
        verifyIdentity(download);
        // An existing file or folder at the staging name is refused rather than reused or
        // overwritten.
        if (File.Exists(staged) || Directory.Exists(staged))
            throw new IOException("The update staging path is already occupied.");
        try
        {
            ExecutableDeployment.Install(download, staged);
            using (var input = new FileStream(
                       staged, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (var sha = SHA256.Create())
            {
                // The copy is rehashed, because matching the download alone does not prove the
                // staged bytes are the same.
                if (!Hex(sha.ComputeHash(input)).Equals(expected, StringComparison.OrdinalIgnoreCase))
                    throw new SecurityException("The protected update staging failed SHA-256 verification.");
            }

            verifyIdentity(staged);
        }
        catch
        {
            // Any failure removes the partial staging file. Errors from the delete are swallowed
            // so the original exception is the one rethrown.
            try { File.Delete(staged); } catch { }
            throw;
        }
        // Leftovers are cleared only after the staged copy has passed both checks.
        ExecutableDeployment.RemovePublicationLeftovers(
            Path.Combine(Path.GetDirectoryName(staged)!, "KillerPDF.exe"));
    }

    /// <summary>
    /// One administrative process performs replacement and relaunch after its
    /// UAC parent exits.
    /// </summary>
    internal static ProcessStartInfo Publication(
        string staged, string target, string version, string originalHash,
        int parentId, long parentTicks, int helperId, long helperTicks, string originalSigner) =>
        new(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System),
                "WindowsPowerShell", "v1.0", "powershell.exe"),
            ImmutablePowerShell.Arguments(
                "$ErrorActionPreference='Stop';$lease=$null;$owned=$false;$exited=$false;try{\n" +
                UpdateImagePublication.Guard + "\n" +
                Wait(parentId, parentTicks, Abandoned) +
                Wait(helperId, helperTicks, Abandoned) + "$exited=$true;" +
                "$lease=New-Object Threading.Mutex($false,'Global\\EvriFen-Install-KillerPDF');try{$owned=$lease.WaitOne(5000)}catch [Threading.AbandonedMutexException]{$owned=$true};if(-not $owned){throw 'Another EvriFen install or update is running, so this update was not applied.'};" +
                "$original=[IO.File]::OpenRead(" + Data(target) + ");$hash=[Security.Cryptography.SHA256]::Create();try{if([BitConverter]::ToString($hash.ComputeHash($original)).Replace('-','') -ne " + Data(originalHash) + "){throw 'The installed image changed before update publication.'}}finally{$hash.Dispose();$original.Dispose()};\n" +
                UpdateImagePublication.Script(staged, target, true, UpdateService.ReleasesUrl, "KillerPDF", version, "HKLM", UpdateService.RelaunchArgument, false, null, true, originalHash, originalSigner) + "\n}catch{$message=$_.Exception.ToString();[Console]::Error.WriteLine($message);try{[IO.File]::AppendAllText(" + Data(staged + ".recovery.txt") + ",[Environment]::NewLine+$message)}catch{};if(-not $exited){exit 1};try{Start-KillerUpdatedApp (" + Data(target) + ") '" + UpdateService.RelaunchArgument.Replace("'", "''") + "' $true (" + Data(originalSigner) + ") (" + Data("EldaRa") + ") (" + Data(staged + ".recovery.txt") + ") (" + Data(originalHash) + ")}catch{};exit 1}finally{if($null -ne $lease){if($owned){$lease.ReleaseMutex()};$lease.Dispose()}}"))
        {
            // The script runs Guard, then waits up to one minute each for the app and the elevated
            // helper (matched by id and start time). It then sets $exited, takes a global mutex
            // with a 5-second wait (an abandoned mutex counts as owned), rehashes the installed
            // image against originalHash, and runs the publication script. If a failure happens
            // before $exited is set, the script exits 1 without relaunching. Afterwards it tries
            // to relaunch the installed app. The mutex is released only if it was owned.
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.System)
        };

    /// <summary>
    /// Builds a semicolon-terminated PowerShell fragment that can be concatenated with others. A
    /// missing process or one whose start ticks differ counts as already exited; otherwise it waits
    /// 60000 ms and then runs onTimeout.
    /// </summary>
    internal static string Wait(
        int id, long ticks,
        string onTimeout = "exit 1618") =>
        "$p=$null;try{$p=[Diagnostics.Process]::GetProcessById(" +
        id.ToString(System.Globalization.CultureInfo.InvariantCulture) +
        ");if($p.StartTime.ToUniversalTime().Ticks -ne " +
        ticks.ToString(System.Globalization.CultureInfo.InvariantCulture) + "){$p=$null}}catch{$p=$null};if($null -ne $p -and -not $p.WaitForExit(60000)){" + onTimeout + "};";

    internal static void ValidateRequest(string[] args)
    {
        // Requires exactly seven arguments. NumberStyles.None rejects signs and whitespace, so
        // "+12" or " 12" fail. Process ids must be positive, and ticks must lie between 1 and
        // DateTime.MaxValue.Ticks.
        if (args.Length != 7 || args[0] != HelperArgument || args[2].Length != 64 ||
            args[2].Any(c => !Uri.IsHexDigit(c)) ||
            !int.TryParse(args[4], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var callerId) || callerId <= 0 ||
            !long.TryParse(args[5], System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out var callerTicks) ||
            callerTicks <= 0L || callerTicks > DateTime.MaxValue.Ticks ||
            !Guid.TryParseExact(args[6], "N", out _))
            throw new SecurityException("The update request is invalid.");
        string path;
        try
        {
            path = System.Text.Encoding.Unicode.GetString(Convert.FromBase64String(args[1]));
        }
        catch (FormatException failure)
        {
            // Bad Base64 is raised as the same invalid-request error.
            throw new SecurityException("The update request is invalid.", failure);
        }
        if (path.Length == 0 || !Path.IsPathRooted(path)) throw new SecurityException("The update download path must be absolute.");
        // Called only for the exceptions it throws on malformed paths; the result is discarded.
        Path.GetFullPath(path);
        // Called only to reject an invalid version; the normalized value is discarded here.
        NormalizeVersion(args[3]);
    }

    private static string NormalizeVersion(string text) =>
        ReleaseIdentity.NormalizeVersion(text);

    /// <summary>
    /// Embeds text as a PowerShell expression that decodes Base64 of UTF-16 at run time. The Base64
    /// text contains only letters, digits, "+", "/" and "=", so a value such as "a'b" cannot close
    /// the single-quoted literal.
    /// </summary>
    private static string Data(string text) =>
        "[Text.Encoding]::Unicode.GetString([Convert]::FromBase64String('" +
        Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(text)) + "'))";

    /// <summary>
    /// Uppercase hex without dashes, so {0xAB, 0x01} gives "AB01"; callers compare it
    /// case-insensitively.
    /// </summary>
    private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace("-", "");

    /// <summary>
    /// Reads the folder's ACL and applies the checks in the overload below.
    /// </summary>
    internal static void ValidateMachineOwner(
        string directory, SecurityIdentifier? stagingOwner = null) =>
        ValidateMachineOwner(new DirectoryInfo(directory).GetAccessControl(), stagingOwner);

    /// <summary>
    /// Requires a trusted owner (and staging creator, when given) and no untrusted
    /// grant of create, attribute, child-deletion, delete, ACL, or takeover rights.
    /// Inherit-only CREATOR OWNER entries are tolerated.
    /// </summary>
    internal static void ValidateMachineOwner(
        DirectorySecurity security, SecurityIdentifier? stagingOwner = null)
    {
        // The owner, the optional staging owner and each allowing rule's identity are matched
        // against this list.
        var trusted = new[] { "S-1-5-18", "S-1-5-32-544", "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464" };
        var owner = security.GetOwner(typeof(SecurityIdentifier));
        // A missing owner is rejected the same way as an unlisted one.
        if (owner is null || !trusted.Contains(owner.Value))
            throw new SecurityException("The machine installation has an untrusted owner.");
        // Start passes no staging owner, so this check runs only from Apply.
        if (stagingOwner is not null && !trusted.Contains(stagingOwner.Value))
            throw new SecurityException("The machine staging creator has an untrusted owner.");
        // Any one of these rights in an allowing rule for an unlisted identity is enough to reject
        // the folder.
        const FileSystemRights danger = FileSystemRights.CreateFiles |
            FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes |
            FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes |
            FileSystemRights.Delete | FileSystemRights.ChangePermissions |
            FileSystemRights.TakeOwnership;
        // Both explicit and inherited rules are read. Deny rules never cause rejection.
        foreach (FileSystemAccessRule rule in security.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            // CREATOR OWNER grants that apply only to children are tolerated.
            if (rule.AccessControlType == AccessControlType.Allow &&
                (rule.FileSystemRights & (danger | (FileSystemRights)0x50000000)) != 0 &&
                !trusted.Contains(rule.IdentityReference.Value) &&
                !(rule.IdentityReference.Value == "S-1-3-0" &&
                  (rule.PropagationFlags & PropagationFlags.InheritOnly) != 0))
                throw new SecurityException("The machine installation permits untrusted writes.");
        }
    }

}
