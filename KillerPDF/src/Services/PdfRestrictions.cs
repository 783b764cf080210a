/*
 * Opens a PDF from a path or from memory, authenticates with an optional password when the file is
 * encrypted, and expresses the result as a PdfAccess value. Both Read overloads and Open route
 * through Authenticate after parsing. Parse failures and authentication failures come back as
 * Refused values rather than exceptions, though OutOfMemoryException still propagates.
 * ReadEncryptionState first runs a quick scan of the raw stream and only does a full parse when
 * that scan names encryption.
 */
using System;
using System.IO;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Security;

namespace KillerPDF.Services;

/// <summary>
/// What the holder of a document's passwords may do with it.
/// </summary>
internal sealed record PdfAccess(
    PdfAccessRole Role,
    PrintAllowance Print,
    bool MayCopy,
    bool MayModify,
    bool DeclaresLimits,
    string? Refusal = null)
{
    /// <summary>
    /// Refusal reason used by Declared when the permissions object is null.
    /// </summary>
    internal const string UnreadablePermissions =
        "The permissions of this PDF could not be read, so it is refused.";

    /// <summary>
    /// Both full-access presets leave DeclaresLimits false, so MayRemoveProtection is true for each
    /// of them.
    /// </summary>
    internal static readonly PdfAccess Unrestricted =
        new(PdfAccessRole.Unencrypted, PrintAllowance.Allowed, true, true, false);

    internal static readonly PdfAccess FullOwner =
        new(PdfAccessRole.Owner, PrintAllowance.Allowed, true, true, false);

    /// <summary>
    /// Modify and copy rights are required for every output. Any output other than Data also needs
    /// Print to be Allowed. For example, a user who may copy and modify but whose Print is not
    /// Allowed gets true for Data and false for every other output.
    /// </summary>
    internal bool Allows(PdfOutput output)
    {
        return MayModify && MayCopy
            && (output == PdfOutput.Data || Print == PrintAllowance.Allowed);
    }

    /// <summary>
    /// A refusal denies all rights and sets DeclaresLimits, and because its role is Refused,
    /// MayRemoveProtection is false as well.
    /// </summary>
    internal static PdfAccess Refused(string reason)
    {
        return new PdfAccess(PdfAccessRole.Refused, PrintAllowance.Forbidden, false, false, true, reason);
    }

    internal bool MayRemoveProtection => Role != PdfAccessRole.Refused && !DeclaresLimits;

    /// <summary>
    /// The print allowance comes from PrintPermission.Of, while copy, modify and the limits flag
    /// are taken directly from the declared permissions.
    /// </summary>
    internal static PdfAccess Declared(PdfAccessRole role, PdfDocumentPermissions permissions)
    {
        if (permissions is null)
        {
            return Refused(UnreadablePermissions);
        }
        return new PdfAccess(
            role,
            PrintPermission.Of(permissions),
            permissions.AllowContentCopying,
            permissions.AllowDocumentModification,
            permissions.DeclaresLimits);
    }
}

internal static class PdfRestrictions
{
    internal const string LockedMessage = "File is encrypted and could not be unlocked - pass --password if it needs one.";
    internal const string WrongPasswordMessage = "The password does not open this PDF.";

    internal static PdfAccess Read(string path, string? password)
    {
        return Read(path, password, out _);
    }

    internal static PdfAccess Read(ReadOnlyMemory<byte> source, string? password)
    {
        return Open(source, password, out _);
    }

    /// <summary>
    /// encryption stays null when parsing fails or authentication refuses, because document is null
    /// in both of those cases.
    /// </summary>
    internal static PdfAccess Read(string path, string? password, out PdfEncryptionSnapshot? encryption)
    {
        encryption = null;
        PdfDocument? document;
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            document = PdfDocument.OpenWithCompatibilityRecovery(stream);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return PdfAccess.Refused(ex.Message);
        }
        // document is reassigned here, and it becomes null if authentication refuses access.
        PdfAccess access = Authenticate(document, password, out document);
        encryption = document?.CaptureEncryption();
        return access;
    }

    internal static PdfAccess Open(ReadOnlyMemory<byte> source, string? password, out PdfDocument? document)
    {
        document = null;
        PdfDocument parsed;
        try
        {
            parsed = PdfDocument.OpenWithCompatibilityRecovery(source);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return PdfAccess.Refused(ex.Message);
        }
        return Authenticate(parsed, password, out document);
    }

    /// <summary>
    /// An unencrypted document is returned unchanged with Unrestricted rights. A null password is
    /// tried as an empty string, and the failure message depends on whether the caller supplied a
    /// password. The Owner role gets full rights whatever the declared permissions say, and any
    /// role other than User or Owner is refused as locked.
    /// </summary>
    private static PdfAccess Authenticate(PdfDocument parsed, string? password, out PdfDocument? document)
    {
        document = null;
        if (!parsed.IsEncrypted)
        {
            document = parsed;
            return PdfAccess.Unrestricted;
        }
        try
        {
            parsed.Authenticate(password ?? string.Empty);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return PdfAccess.Refused(
                string.IsNullOrEmpty(password) ? LockedMessage : WrongPasswordMessage);
        }
        document = parsed;
        return parsed.PasswordAuthenticationRole switch
        {
            PdfPasswordAuthenticationRole.User =>
                PdfAccess.Declared(PdfAccessRole.User, parsed.DeclaredPermissions),
            PdfPasswordAuthenticationRole.Owner => PdfAccess.FullOwner,
            _ => PdfAccess.Refused(LockedMessage),
        };
    }

    /// <summary>
    /// Returns Plain without parsing when the quick scan finds no encryption names. The position is
    /// reset because the scan has read from the stream. A parse failure on a file that names
    /// encryption is treated as Encrypted. IOException and UnauthorizedAccessException skip the
    /// inner catch and reach the outer one, which maps them, along with path errors, to Unreadable.
    /// </summary>
    internal static PdfEncryptionState ReadEncryptionState(string path)
    {
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (!PdfSecurityIndicators.NamesEncryption(stream))
            {
                return PdfEncryptionState.Plain;
            }
            stream.Position = 0;
            try
            {
                PdfDocument document = PdfDocument.OpenWithCompatibilityRecovery(stream);
                return document.IsEncrypted ? PdfEncryptionState.Encrypted : PdfEncryptionState.Plain;
            }
            catch (Exception ex) when (
                ex is not OutOfMemoryException and not IOException and not UnauthorizedAccessException)
            {
                return PdfEncryptionState.Encrypted;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or ArgumentException or NotSupportedException)
        {
            return PdfEncryptionState.Unreadable;
        }
    }

    /// <summary>
    /// Unreadable counts as having encryption, so only a confirmed Plain state returns false.
    /// </summary>
    internal static bool HasEncryption(string path)
    {
        return ReadEncryptionState(path) != PdfEncryptionState.Plain;
    }
}
