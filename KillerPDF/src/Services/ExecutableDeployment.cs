/*
 * Installs an executable by copying it to a uniquely named staged file beside the destination,
 * checking the copy against a SHA-256 digest of the source, and then swapping it into place while
 * keeping a uniquely named backup. Install stages and verifies the copy. Publish then clears
 * earlier backups, tries an atomic replace, and falls back to moves. On failure it restores a
 * whole destination and writes a .keep marker beside the backup. The cleanup and uninstall scans
 * only match names built from the executable name plus a 32-digit "N" GUID, and they skip
 * directories, reparse points and marked files. FileOperations lets callers substitute the copy,
 * replace, move and delete steps.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace KillerPDF.Services;

/// <summary>
/// Publishes a replacement with backups, digest verification, rollback, and retention.
/// </summary>
internal static class ExecutableDeployment
{
    /// <summary>
    /// Appended to a leftover's full path. A file with that name exempts the leftover from both
    /// cleanup passes and from the uninstall list, and RecoveryError is what creates it.
    /// </summary>
    private const string KeepMarker = ".keep";

    internal static void Install(string source, string destination)
    {
        Install(source, destination, new FileOperations());
    }

    internal static void Install(string source, string destination, FileOperations files)
    {
        Install(source, destination, files, null);
    }

    internal static void Install(string source, string destination, FileOperations files,
                                 Action<string>? verifyStaged)
    {
        // Both paths are made absolute and compared case-insensitively, so installing a file onto
        // itself returns before anything is staged.
        source = Path.GetFullPath(source);
        destination = Path.GetFullPath(destination);
        if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // For app.exe the staged name is "app.exe.<32 hex digits>.new". Because it is unique per
        // call, FileMode.CreateNew below fails rather than overwriting anything.
        string staged = destination + "." + Guid.NewGuid().ToString("N") + ".new";
        // Publish sets this through ref while the staged file may be the only good copy. The
        // finally block then leaves that file on disk instead of deleting it.
        bool retainStaged = false;
        try
        {
            using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                byte[] expected;
                using (var hash = SHA256.Create()) expected = hash.ComputeHash(input);
                // Hashing reads the stream to its end, so it is rewound here to let the copy start
                // at the first byte.
                input.Position = 0;
                using (var output = new FileStream(
                           staged, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    files.Copy(input, output);
                    // Flushing to disk before the verification read means the digest is taken over
                    // the written file, not only over buffered data.
                    output.Flush(true);
                }
                using (var verify = new FileStream(staged, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var hash = SHA256.Create())
                {
                    var actual = hash.ComputeHash(verify);
                    // The source stays open with FileShare.Read, so its length and digest still
                    // describe the bytes that were copied.
                    if (verify.Length != input.Length || !expected.SequenceEqual(actual))
                        throw new InvalidDataException(
                            "The staged executable does not match the complete source.");
                }
            }
            // The caller's check runs on the verified staged file before the destination is
            // touched. If it throws, nothing is published and the finally block deletes the staged
            // file.
            verifyStaged?.Invoke(staged);
            Publish(staged, destination, files, ref retainStaged);
        }
        finally { if (!retainStaged) TryDelete(staged, files); }
    }

    /// <summary>Removes retired backups that are not marked for recovery.</summary>
    internal static void RemoveRetiredBackups(string destination)
    {
        RemoveRetiredBackups(destination, new FileOperations());
    }

    private static void RemoveRetiredBackups(string destination, FileOperations files)
    {
        string? directory = Path.GetDirectoryName(destination);
        if (directory == null || !Directory.Exists(directory)) return;
        string prefix = Path.GetFileName(destination) + ".";
        string[] backups;
        // The wildcard only narrows the search. The exact shape is checked below, for example
        // "app.exe." (8 chars) + 32 hex digits + ".bak" gives a 44-character name.
        try { backups = Directory.GetFiles(directory, prefix + "*.bak"); }
        catch (IOException) { return; }
        catch (UnauthorizedAccessException) { return; }
        foreach (var backup in backups)
        {
            string name = Path.GetFileName(backup);
            if (name.Length == prefix.Length + 32 + ".bak".Length
                && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
                && Guid.TryParseExact(name.Substring(prefix.Length, 32), "N", out _))
            {
                try
                {
                    // Directories and reparse points are skipped, so a delete is never issued
                    // through a link.
                    if ((File.GetAttributes(backup) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                        continue;
                    // Kept for recovery after a failed publication.
                    if (File.Exists(backup + KeepMarker)) continue;
                }
                catch { continue; }
                // This is only reached when the attributes could be read and no .keep marker
                // exists. Any failure while checking leaves the file in place.
                TryDelete(backup, files);
            }
        }
        RemovePublicationLeftovers(destination, files);
    }

    /// <summary>Removes orphaned update files (.old-, .new-, .restore-) once old enough.</summary>
    internal static void RemovePublicationLeftovers(string installedExe)
    {
        RemovePublicationLeftovers(installedExe, new FileOperations());
    }

    private static void RemovePublicationLeftovers(string destination, FileOperations files)
    {
        string? directory = Path.GetDirectoryName(destination);
        // Unlike the backup pass, this pass needs the installed executable itself to exist.
        if (directory == null || !File.Exists(destination)) return;
        string exe = Path.GetFileName(destination);
        string[] entries;
        try { entries = Directory.GetFiles(directory); }
        catch (IOException) { return; }
        catch (UnauthorizedAccessException) { return; }
        foreach (var entry in entries)
        {
            if (IsPublicationLeftover(Path.GetFileName(entry), exe))
            {
                try
                {
                    if ((File.GetAttributes(entry) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                        continue;
                    // Leftovers written less than one day ago are left alone.
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(entry) < TimeSpan.FromDays(1))
                        continue;
                    // Marked by a failed operation: kept for recovery.
                    if (File.Exists(entry + KeepMarker)) continue;
                }
                catch { continue; }
                TryDelete(entry, files);
            }
        }
    }

    private static bool IsPublicationLeftover(string name, string exe)
    {
        string[] suffixes = [".old-", ".new-", ".restore-"];
        // Matches the executable name, a suffix and 32 hex digits, e.g. "app.exe.old-" + GUID. A
        // match on any suffix returns true.
        foreach (var suffix in suffixes.Where(suffix => name.Length == exe.Length + suffix.Length + 32
                                                        && name.StartsWith(exe + suffix,
                                                            StringComparison.OrdinalIgnoreCase)
                                                        && Guid.TryParseExact(
                                                            name.Substring(exe.Length + suffix.Length),
                                                            "N", out _)))
            return true;

        // A trailing ".recovery.txt" is stripped first, so ".update-<guid>.exe" and its recovery
        // note both match. ".update-" is 8 characters, hence Substring(8, 32). This test does not
        // depend on exe.
        string baseName = name.EndsWith(".recovery.txt", StringComparison.OrdinalIgnoreCase)
            ? name.Substring(0, name.Length - ".recovery.txt".Length) : name;
        return baseName.Length == ".update-".Length + 32 + ".exe".Length
               && baseName.StartsWith(".update-", StringComparison.OrdinalIgnoreCase)
               && baseName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
               && Guid.TryParseExact(baseName.Substring(8, 32), "N", out _);
    }

    private static bool IsRetiredBackup(string name, string exe)
    {
        string prefix = exe + ".";
        // This is the same test as the inline backup check, plus an explicit ".bak" ending,
        // because callers here pass names that no wildcard has filtered.
        return name.Length == prefix.Length + 32 + ".bak".Length
               && name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)
               && name.EndsWith(".bak", StringComparison.OrdinalIgnoreCase)
               && Guid.TryParseExact(name.Substring(prefix.Length, 32), "N", out _);
    }

    // Everything KillerPDF may have placed in its install folder, so uninstall
    // can decline rather than leave a partial installation behind.
    internal static string[] UninstallLeftovers(string directory, string exe)
    {
        // An unreadable folder yields an empty list, the same result as finding nothing.
        string[] entries;
        try { entries = Directory.GetFiles(directory); }
        catch (IOException) { return []; }
        catch (UnauthorizedAccessException) { return []; }
        var found = new System.Collections.Generic.List<string>();
        foreach (var entry in entries)
        {
            string name = Path.GetFileName(entry);
            if (!IsPublicationLeftover(name, exe) && !IsRetiredBackup(name, exe)) continue;
            try
            {
                if ((File.GetAttributes(entry) & (FileAttributes.Directory | FileAttributes.ReparsePoint)) != 0)
                    continue;
                if (File.Exists(entry + KeepMarker)) continue;
            }
            catch { continue; }
            // Only file names are returned, not full paths.
            found.Add(name);
        }
        return found.ToArray();
    }

    private static void Publish(string staged, string destination, FileOperations files,
                                ref bool retainStaged)
    {
        // A crash after committing the new executable kept the old one as an
        // orphaned backup, so backups still on disk are retired before a
        // new one is made -- not only those that are old enough.
        RemoveRetiredBackups(destination, files);
        // The new backup matches the retired-backup pattern, so a later Publish removes it if it
        // survives.
        string backup = destination + "." + Guid.NewGuid().ToString("N") + ".bak";
        try
        {
            if (File.Exists(destination))
            {
                // Replace moves the old executable to the backup and the staged file into place.
                // On an IOException the staged file is retained when the backup exists or the
                // destination is gone, since recovery may then need it.
                try { files.Replace(staged, destination, backup); TryDelete(backup, files); return; }
                catch (IOException)
                { retainStaged = File.Exists(backup) || !File.Exists(destination); }
                catch (PlatformNotSupportedException) { /* Move-based fallback below. */ }
            }
            // This is reached when there was no destination, when Replace was unsupported, or when
            // Replace failed while leaving the destination in place.
            if (File.Exists(destination))
            {
                if (File.Exists(backup))
                { retainStaged = true; throw new IOException("The replacement left both destination and backup files."); }
                files.Move(destination, backup);
                // Between these moves the destination does not exist, so the staged file is marked
                // as needed until it has landed.
                retainStaged = true;
            }
            files.Move(staged, destination);
            retainStaged = false;
            TryDelete(backup, files);
        }
        catch (Exception error)
        {
            // Recovery copies the backup (or, without one, the staged file) to a fresh .restore
            // name and moves that into place, so the destination only reappears complete.
            if (!File.Exists(destination))
            {
                retainStaged = true;
                string source = File.Exists(backup) ? backup : staged;
                try
                {
                    string restore = destination + "." + Guid.NewGuid().ToString("N") + ".restore";
                    File.Copy(source, restore);
                    files.Move(restore, destination);
                    // When the staged copy was restored, the new version is in place, and the call
                    // returns normally without rethrowing.
                    if (source == staged) { retainStaged = false; return; }
                }
                catch (Exception restoreError)
                {
                    throw RecoveryError(staged, backup, new AggregateException(error, restoreError));
                }
            }
            // A retained staged file means recovery files are still on disk, so the error names
            // them. Otherwise the original exception propagates.
            if (retainStaged) throw RecoveryError(staged, backup, error);
            throw;
        }
    }

    private static IOException RecoveryError(string staged, string backup, Exception error)
    {
        if (File.Exists(backup))
        {
            // The empty marker file keeps the backup out of later cleanup passes. Failing to write
            // it is ignored so the recovery error is still returned.
            try { File.WriteAllText(backup + KeepMarker, string.Empty); }
            catch { }
        }
        return new IOException(
            "The executable could not be published. Recovery files were kept. Staged: " +
            staged + ". Backup: " + backup, error);
    }

    private static void TryDelete(string path, FileOperations files)
    {
        try { files.Delete(path); } catch { /* Backup/staged cleanup never masks publication. */ }
    }

    /// <summary>
    /// Each field defaults to the matching System.IO call and can be reassigned to substitute that
    /// step.
    /// </summary>
    internal sealed class FileOperations
    {
        internal Action<Stream, Stream> Copy = (input, output) => input.CopyTo(output);
        /// <summary>
        /// File.Replace takes the source, the destination and the backup name, in that order.
        /// </summary>
        internal Action<string, string, string> Replace = File.Replace;
        internal Action<string, string> Move = File.Move;
        internal Action<string> Delete = File.Delete;
    }
}
