/*
 * Decides whether a downloaded update (an executable or a package) may replace the installed
 * program. Each entry point checks the signer and publisher subject and the release version
 * against the expected tag and the installed version. It then asks CodeSignature.MayReplace about
 * the running process's file and calls PublisherChain.Verify. Any failed check throws
 * SecurityException, and success returns the incoming certificate serial. The overloads that take
 * plain values hold the decision rules apart from the file reads, and RequireLocalFile limits a
 * download path to an ordinary file on a lettered, non-network drive.
 */
namespace KillerPDF.Services;

using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security;

/// <summary>The checks that decide whether a replacement executable may take the
/// installed program's place.</summary>
static class ReleaseIdentity
{
    /// <summary>Returns the incoming executable's signing certificate serial.
    /// The version check stops a validly signed old release from being "updated"
    /// backwards.</summary>
    public static string Verify(
        string exe, string version, bool requireInstalledSignature)
    {
        // The no-argument call supplies the installedSigner side, and the call with a path
        // describes the incoming file.
        var installed = CodeSignature.GetSignerInfo();
        var incoming = CodeSignature.GetSignerInfo(exe);
        // The running assembly's version serves as the installed version that the update must
        // exceed.
        Verify(ReadIdentity(exe), version, Assembly.GetExecutingAssembly().GetName().Version!,
            (installed.Signed, installed.Subject), (incoming.Signed, incoming.Subject),
            requireInstalledSignature);
        using var current = Process.GetCurrentProcess();
        // If the main module is unavailable, an empty path is passed.
        if (!CodeSignature.MayReplace(current.MainModule?.FileName ?? string.Empty, exe))
            throw new SecurityException(
                "The update is not signed by the publisher of the installed copy.");
        PublisherChain.Verify(exe);
        // The serial is reached only when no check above has thrown.
        return incoming.Serial;
    }

    /// <summary>The embedded name and version of a KillerPDF executable.</summary>
    public static AssemblyName ReadIdentity(string exe)
    {
        var versionInfo = FileVersionInfo.GetVersionInfo(exe);
        // Example: an OriginalFilename of KillerPDF.exe yields KillerPDF. This method requires
        // only a non-empty name, and Verify later demands the exact product name.
        string name = Path.GetFileNameWithoutExtension(versionInfo.OriginalFilename ?? string.Empty);
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(versionInfo.FileVersion))
            throw new SecurityException("The update is not a KillerPDF executable.");
        // The version is built from the four numeric file parts, not from the FileVersion text.
        return new AssemblyName(name)
            { Version = new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart,
                versionInfo.FileBuildPart, versionInfo.FilePrivatePart) };
    }

    /// <summary>Returns the incoming package's signing certificate serial.</summary>
    public static string VerifyPackage(string package, string version)
    {
        // Only the package's version resource is checked here, not its name.
        var versionInfo = FileVersionInfo.GetVersionInfo(package);
        VerifyPackageVersion(new Version(versionInfo.FileMajorPart, versionInfo.FileMinorPart,
            versionInfo.FileBuildPart, versionInfo.FilePrivatePart), version,
            Assembly.GetExecutingAssembly().GetName().Version!);
        var installed = CodeSignature.GetSignerInfo();
        var incoming = CodeSignature.GetSignerInfo(package);
        // Passing false accepts an unsigned installed copy, but the incoming signature and
        // publisher subject are still required.
        VerifySigner((installed.Signed, installed.Subject), (incoming.Signed, incoming.Subject), false);
        using var current = Process.GetCurrentProcess();
        if (!CodeSignature.MayReplace(current.MainModule?.FileName ?? string.Empty, package))
            throw new SecurityException(
                "The update is not signed by the publisher of the installed copy.");
        PublisherChain.Verify(package);
        return incoming.Serial;
    }

    public static void VerifyPackageVersion(Version package, string version, Version installed)
    {
        string release = NormalizeVersion(version);
        if (NormalizeVersion(package.ToString()) != release
            || Version.Parse(release) <= Version.Parse(NormalizeVersion(installed.ToString())))
            throw new SecurityException(
                "The update package's version does not match a newer KillerPDF release.");
    }

    public static void Verify(AssemblyName incoming, string version,
        Version installed, (bool Signed, string? Subject) installedSigner,
        (bool Signed, string? Subject) incomingSigner, bool requireInstalledSignature)
    {
        VerifySigner(installedSigner, incomingSigner, requireInstalledSignature);

        string release = NormalizeVersion(version);
        // The comparison is ≤, so reinstalling the same release is rejected as well as a
        // downgrade.
        if (incoming.Name != "KillerPDF"
            || incoming.Version is null
            || NormalizeVersion(incoming.Version.ToString()) != release
            || Version.Parse(release) <= Version.Parse(NormalizeVersion(installed.ToString())))
            throw new SecurityException(
                "The update's product or release version does not match a newer KillerPDF release.");
    }

    /// <summary>Authenticode proves the file was signed by the certificate subject;
    /// matching that subject to the installed copy proves it came from this copy's
    /// publisher as well. The subject must name the publisher.</summary>
    public static void VerifySigner((bool Signed, string? Subject) installedSigner,
        (bool Signed, string? Subject) incomingSigner, bool requireInstalledSignature)
    {
        // Without the flag, an unsigned installed copy is allowed and skips the same-publisher
        // comparison below.
        if (requireInstalledSignature && !installedSigner.Signed)
            throw new SecurityException(
                "The installed update helper has no valid signature.");
        if (!incomingSigner.Signed)
            throw new SecurityException("The update has no valid Authenticode signature.");
        // The incoming subject must contain the publisher's name, compared case-insensitively. A
        // null subject becomes empty and fails.
        if ((incomingSigner.Subject ?? string.Empty)
            .IndexOf("Ralvinex Dalrato", StringComparison.OrdinalIgnoreCase) < 0)
            throw new SecurityException("The update is not signed by the publisher.");
        // A subject match is required only when the installed copy is itself signed.
        if (installedSigner.Signed
            && !CodeSignature.SamePublisher(installedSigner.Subject, incomingSigner.Subject))
            throw new SecurityException(
                "The update is not signed by the publisher of the installed copy.");
    }

    public static string NormalizeVersion(string? text)
    {
        // A null or unparseable text throws. Build < 0 means the text had fewer than three parts,
        // so "1.4" is rejected. Any fourth part is dropped from the result.
        text = text?.Trim().TrimStart('v', 'V');
        if (!Version.TryParse(text, out var parsedVersion) || parsedVersion.Build < 0)
            throw new SecurityException("The release version is invalid.");
        return parsedVersion.ToString(3);
    }

    /// <summary>
    /// Update code must only move a file that is already on this computer.
    /// UNC paths are rejected by form before any DriveType check.
    /// </summary>
    public static string RequireLocalFile(string path)
    {
        // Relative paths are resolved against the current directory before the form checks.
        string full = Path.GetFullPath(path);
        // Only a drive-letter form such as C:\file is accepted. UNC and \\?\ or \\.\ prefixes
        // start with two backslashes. A length under 4 rejects a bare root like C:\.
        if (full.StartsWith(@"\\", StringComparison.Ordinal) || full.Length < 4
            || !char.IsLetter(full[0]) || full[1] != ':' || full[2] != '\\')
            throw new SecurityException("The update download must be a file on a local drive.");
        // full[..3] is the root, for example C:\.
        var drive = new DriveInfo(full[..3]).DriveType;
        if (drive == DriveType.NoRootDirectory || drive == DriveType.Network)
            throw new SecurityException("The update download must be a file on a local drive.");
        // File.GetAttributes throws if the path does not exist. The ReparsePoint test rejects a
        // symbolic link or junction at the final component.
        if ((File.GetAttributes(full) & (FileAttributes.Directory
            | FileAttributes.Device | FileAttributes.ReparsePoint)) != 0)
            throw new SecurityException("The update download must be an ordinary file.");
        return full;
    }
}
