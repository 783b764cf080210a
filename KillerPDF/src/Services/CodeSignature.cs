using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace KillerPDF.Services;

/// <summary>
/// Read-only inspection of a file's Authenticode signature: the signer shown
/// for provenance, and the publisher gate the updater's file replace runs
/// through.
/// </summary>
internal static class CodeSignature
{
    internal static (bool Signed, string Subject, string Serial) GetSignerInfo()
    {
        try
        {
            // An empty path makes Inspect report "(unavailable)" without touching the file.
            var procPath = Process.GetCurrentProcess().MainModule?.FileName ?? string.Empty;
            return GetSignerInfo(procPath);
        }
        catch { return (false, "(unavailable)", "(none)"); }
    }

    internal static (bool Signed, string Subject, string Serial) GetSignerInfo(string exePath)
    {
        var (signed, subject, thumbprint, _) = Inspect(exePath);
        return (signed, subject, thumbprint);
    }

    /// <summary>
    /// The signer gate for the updater's file-replace step.
    ///
    /// A signed install accepts only a signed candidate from the same
    /// publisher, compared by name rather than thumbprint so that a key
    /// rotation still passes. An install that carries no certificate at all
    /// may be replaced, provided it really is a PE image without a
    /// certificate table. Any fault is a refusal.
    /// </summary>
    internal static bool MayReplace(string current, string candidate)
    {
        try
        {
            using var image = File.OpenRead(current);
            // Opening current first holds it for the whole check, and it throws, so a refusal,
            // when the file is missing.
            var (signed, signer, _, subject) = Inspect(current);   // what is installed

            if (!signed)
                return subject.Length == 0 && IsUnsignedImage(image);

            var (candSigned, candSigner, _, _) = Inspect(candidate);
            // The names compared are the simple names, or the full subject when a certificate has
            // none.
            return candSigned && SamePublisher(signer, candSigner);
        }
        catch { return false; }   // a verify fault is a refusal, not an install
    }

    /// <summary>
    /// Whether two signer names name the same publisher, thumbprints aside.
    /// Case-blind: certificates are reissued, so the name is the stable part
    /// and the key is what changes.
    /// </summary>
    internal static bool SamePublisher(string? current, string? candidate)
    {
        current   = current?.Trim();
        candidate = candidate?.Trim();

        // The placeholder strings that Inspect returns are never taken as real publisher names.
        return !string.IsNullOrEmpty(current) && !string.IsNullOrEmpty(candidate) &&
               current != "(not signed)" && current != "(unavailable)" &&
               string.Equals(current, candidate, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Whether this file is really a PE image that was never signed — DOS
    /// signature plus a PE signature in the NT headers, and an empty
    /// certificate table — as opposed to any bytes at all. An HTML error page
    /// or a truncated file must never qualify.
    /// </summary>
    private static bool IsUnsignedImage(FileStream image)
    {
        using var reader = new BinaryReader(image, System.Text.Encoding.UTF8, leaveOpen: true);
        // The e_lfanew field at 0x3C lies within the first 64 bytes, so that read is in range.
        if (image.Length < 64 || reader.ReadUInt16() != 0x5A4D)        // 'MZ'
            return false;

        image.Position = 0x3C;                          // e_lfanew
        uint nt = reader.ReadUInt32();
        // The NT headers need 24 bytes: the 4-byte signature and the 20-byte file header.
        if (nt < 64 || nt + 24 > image.Length) return false;

        image.Position = nt;
        if (reader.ReadUInt32() != 0x00004550)          // 'PE\0\0'
            return false;

        // Size of the optional header, then its magic — PE32 vs PE32+, which
        // fixes where the data directories sit.
        image.Position = nt + 4 + 16;
        ushort optionalSize = reader.ReadUInt16();
        long opt = nt + 24;
        if (opt + optionalSize > image.Length) return false;

        image.Position = opt;
        ushort magic = reader.ReadUInt16();
        // The data directories start at offset 96 in PE32 and at 112 in PE32+; 40 bytes reaches
        // through directory 4.
        int dataDirs = magic switch { 0x10B => 96, 0x20B => 112, _ => 0 };
        if (dataDirs == 0 || optionalSize < dataDirs + 40) return false;

        // NumberOfRvaAndSizes is the field just before the first data directory.
        image.Position = opt + dataDirs - 4;            // NumberOfRvaAndSizes
        if (reader.ReadUInt32() < 5) return false;      // no security entry at all

        // Each directory is 8 bytes, so entry 4 lies 32 bytes in; for this entry the "RVA" is
        // actually a file offset.
        image.Position = opt + dataDirs + 8 * 4;        // Data dir #4: Certificate Table
        uint certRva  = reader.ReadUInt32();
        uint certSize = reader.ReadUInt32();
        return certRva == 0 && certSize == 0;
    }

    private static (bool signed, string signer, string thumbprint, string subject) Inspect(string exePath)
    {
        // The certificate is read straight off the envelope first, so the
        // signer name and thumbprint are reported even when WinVerifyTrust
        // then rejects the file. The signed flag is WinVerifyTrust's verdict,
        // with revocation checking off.
        string display = "(not signed)", thumbprint = "(none)", subject;

        try
        {
            if (exePath.Length == 0)
                return (false, "(unavailable)", "(none)", string.Empty);

            // This throws when there is no embedded signature, and the catch reports the file as
            // not signed.
            using var leaf = X509Certificate.CreateFromSignedFile(exePath);
            using var cert = new X509Certificate2(leaf);

            var name = cert.GetNameInfo(X509NameType.SimpleName, false);
            display    = string.IsNullOrEmpty(name) ? cert.Subject : name;
            thumbprint = string.IsNullOrEmpty(cert.Thumbprint) ? "(none)" : cert.Thumbprint;
            subject    = cert.Subject ?? string.Empty;
        }
        catch { return (false, "(not signed)", "(none)", string.Empty); }

        // All three native buffers are freed in the finally block, including when WinVerifyTrust
        // throws.
        var filePathPtr = Marshal.StringToHGlobalUni(exePath);
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        var dataPtr     = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_DATA>());
        try
        {
            var fileInfo = new WINTRUST_FILE_INFO
            {
                cbStruct      = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = filePathPtr
            };
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);

            var data = new WINTRUST_DATA
            {
                cbStruct      = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice    = 2, // WTD_UI_NONE
                dwUnionChoice = 1, // WTD_CHOICE_FILE
                pUnion        = fileInfoPtr,
                dwProvFlags   = 0x00001000 // WTD_CACHE_ONLY_URL_RETRIEVAL
            };
            Marshal.StructureToPtr(data, dataPtr, false);

            var actionId = WTD_VERIFY_GENERIC;
            // A return value of zero is the only trust verdict; any error code counts as unsigned.
            uint rc = WinVerifyTrust(IntPtr.Zero, ref actionId, dataPtr);
            return (rc == 0, display, thumbprint, subject);
        }
        catch { return (false, display, thumbprint, subject); }
        finally
        {
            Marshal.FreeHGlobal(dataPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeHGlobal(filePathPtr);
        }
    }

    // ---------------------------------------------------------------------
    // WinVerifyTrust P/Invoke — just enough to verify a file's embedded
    // Authenticode signature.
    // ---------------------------------------------------------------------

    private static readonly Guid WTD_VERIFY_GENERIC =
        new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// The field order and layout must match the native WINTRUST_FILE_INFO structure exactly, since
    /// cbStruct is taken from this layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO
    {
        public uint   cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// The fields must follow the native WINTRUST_DATA order; the fields left unset stay zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint   cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint   dwUIChoice;
        public uint   fdwRevocationChecks;
        public uint   dwUnionChoice;
        public IntPtr pUnion;
        public uint   dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint   dwProvFlags;
        public uint   dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, IntPtr pWVTData);

    /// <summary>SHA-256 of the running EXE, or "(unavailable)". Provenance display.</summary>
    internal static string ExeSha256()
    {
        try
        {
            var p = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(p) || !File.Exists(p)) return "(unavailable)";
            using var sha = SHA256.Create();
            using var fs  = File.OpenRead(p);
            // The result is 64 lowercase hex characters without separators.
            return BitConverter.ToString(sha.ComputeHash(fs)).Replace("-", "").ToLowerInvariant();
        }
        catch { return "(unavailable)"; }
    }
}
