using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Signing;

namespace KillerPDF.Services.Signing;

internal sealed class CertificateCatalog
{
    internal const int MaximumCertificates = 256;
    private const int MaximumCertificateBytes = 128 * 1024;
    private const int MaximumImportBytes = 4 * 1024 * 1024;
    private const int MaximumCatalogBytes = 8 * 1024 * 1024;
    private readonly string _directory;
    private readonly string _catalogPath;
    private const string ProblemKey = "KillerPDF.CertificateCatalogProblem";

    public CertificateCatalog(string? directory = null)
    {
        _directory = Path.GetFullPath(directory ?? AppDataPaths.UserRoot);
        _catalogPath = Path.Combine(_directory, "certificates.json");
    }

    /// <summary>
    /// The problem code travels in Data so callers can branch on it through ProblemOf without
    /// reading the message.
    /// </summary>
    private static InvalidDataException Problem(CertificateCatalogProblem problem, string message, Exception? innerException = null)
        => new InvalidDataException(message, innerException) { Data = { [ProblemKey] = problem } };

    /// <summary>
    /// Null for exceptions not built by Problem, such as InvalidOperationException from SetTrusted
    /// or Remove.
    /// </summary>
    public static CertificateCatalogProblem? ProblemOf(Exception exception)
        => exception.Data[ProblemKey] is CertificateCatalogProblem problem ? problem : null;

    public string CatalogPath => _catalogPath;

    public IReadOnlyList<CertificateCatalogEntry> Read(bool includeWindows = true)
    {
        var entries = ReadPrivate();
        // System store entries are only listed; Save only ever receives entries from ReadPrivate,
        // so they are never stored.
        if (includeWindows && OperatingSystem.IsWindows())
        {
            ReadWindows(StoreName.Root, StoreLocation.CurrentUser, CertificateCatalogSource.WindowsCurrentUserRoot);
            ReadWindows(StoreName.Root, StoreLocation.LocalMachine, CertificateCatalogSource.WindowsLocalMachineRoot);
            ReadWindows(StoreName.CertificateAuthority, StoreLocation.CurrentUser, CertificateCatalogSource.WindowsCurrentUserIntermediate);
            ReadWindows(StoreName.CertificateAuthority, StoreLocation.LocalMachine, CertificateCatalogSource.WindowsLocalMachineIntermediate);
        }
        return Array.AsReadOnly(entries
            .OrderBy(entry => entry.Source)
            .ThenBy(entry => entry.Subject, StringComparer.OrdinalIgnoreCase)
            .ThenBy(entry => entry.Fingerprint, StringComparer.Ordinal)
            .ToArray());

        void ReadWindows(StoreName name, StoreLocation location, CertificateCatalogSource source)
        {
            using var store = new X509Store(name, location);
            // A store that does not exist or cannot be opened is skipped.
            try { store.Open(OpenFlags.OpenExistingOnly); }
            catch (CryptographicException) { return; }
            foreach (X509Certificate2 certificate in store.Certificates)
            {
                using (certificate)
                {
                    AddWindowsCertificate(entries, certificate.RawData, name == StoreName.Root, source);
                }
            }
        }
    }

    internal static void AddWindowsCertificate(
        List<CertificateCatalogEntry> entries,
        byte[] rawData,
        bool trusted,
        CertificateCatalogSource source)
    {
        // System certificates that are oversized or unreadable are left out silently.
        try { entries.Add(FromDer(rawData, trusted, source)); }
        catch (InvalidDataException) { }
    }

    public int Import(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string extension = Path.GetExtension(path);
        // Only the extension is checked here; ReadImport judges the content.
        if (!extension.Equals(".cer", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".crt", StringComparison.OrdinalIgnoreCase)
            && !extension.Equals(".pem", StringComparison.OrdinalIgnoreCase))
        {
            throw Problem(CertificateCatalogProblem.WrongFileType, "Choose a public certificate file (.cer, .crt, or .pem).");
        }
        var imported = ReadImport(ReadBoundedFile(path, MaximumImportBytes));
        // The lock is taken only after the import file is parsed, and the catalog is re-read under
        // it, so a concurrent writer's changes are never overwritten.
        using var gate = AcquireWriteLock();
        var entries = ReadPrivate();
        var existing = new HashSet<string>(entries.Select(entry => entry.Fingerprint), StringComparer.Ordinal);
        int added = 0;
        foreach (CertificateCatalogEntry candidate in imported)
        {
            // Duplicates within the file or against the catalog are skipped without error.
            if (!existing.Add(candidate.Fingerprint)) continue;
            entries.Add(candidate);
            added++;
        }
        // An import made only of duplicates returns 0 before the capacity check, so it succeeds
        // even when the catalog is full.
        if (added == 0) return 0;
        // Capacity is checked after merging, so duplicates do not count; an over-limit import
        // saves nothing.
        if (entries.Count > MaximumCertificates)
        {
            throw Problem(CertificateCatalogProblem.CatalogFull, $"KillerPDF can store up to {MaximumCertificates} imported certificates.");
        }
        Save(entries);
        return added;
    }

    public void SetTrusted(string fingerprint, bool trusted)
    {
        fingerprint = NormalizeFingerprint(fingerprint);
        using var gate = AcquireWriteLock();
        var entries = ReadPrivate();
        int index = entries.FindIndex(entry => entry.Fingerprint == fingerprint);
        if (index < 0) throw new InvalidOperationException("The certificate is not in the KillerPDF catalog.");
        // Only a certificate authority may become a trusted root; removing trust is always
        // allowed.
        if (trusted && !entries[index].IsCertificateAuthority)
            throw new InvalidOperationException("Only a certificate authority can be trusted as a root.");
        // Nothing is written when the state is already as requested.
        if (entries[index].IsTrustedRoot == trusted) return;
        entries[index] = entries[index] with { IsTrustedRoot = trusted };
        Save(entries);
    }

    public void Remove(string fingerprint)
    {
        fingerprint = NormalizeFingerprint(fingerprint);
        using var gate = AcquireWriteLock();
        var entries = ReadPrivate();
        if (entries.RemoveAll(entry => entry.Fingerprint == fingerprint) == 0)
            throw new InvalidOperationException("The certificate is not in the KillerPDF catalog.");
        Save(entries);
    }

    public PdfSignatureInspectionReport Inspect(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        List<CertificateCatalogEntry> entries;
        // An unreadable catalog falls back to an empty list, so inspection still runs with system
        // trust alone.
        try { entries = ReadPrivate(); }
        catch (Exception exception) when (exception is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            entries = new List<CertificateCatalogEntry>();
        }
        var extras = new List<X509Certificate2>();
        var roots = new List<X509Certificate2>();
        try
        {
            foreach (CertificateCatalogEntry entry in entries)
            {
                // Roots share their instance with extras, so disposing extras covers both,
                // including certificates loaded before a failure.
                var certificate = X509CertificateLoader.LoadCertificate(entry.RawData);
                extras.Add(certificate);
                if (entry.IsTrustedRoot) roots.Add(certificate);
            }
            var options = new PdfSignatureTrustOptions
            {
                ExtraCertificates = extras,
                AdditionalTrustRoots = roots,
                RevocationMode = X509RevocationMode.Offline,
                UseTrustedSignatureTimestamp = true,
                DisableCertificateDownloads = true
            };
            return PdfSignatureInspection.Inspect(document, options);
        }
        finally
        {
            foreach (X509Certificate2 certificate in extras) certificate.Dispose();
        }
    }

    private static string NormalizeFingerprint(string fingerprint)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fingerprint);
        // 64 hex characters are a 32-byte SHA-256 hash; uppercase matches the ordinal comparisons
        // against stored fingerprints.
        if (fingerprint.Length != 64 || !fingerprint.All(Uri.IsHexDigit))
            throw new ArgumentException("Choose a certificate with a valid SHA-256 fingerprint.", nameof(fingerprint));
        return fingerprint.ToUpperInvariant();
    }

    private List<CertificateCatalogEntry> ReadPrivate()
    {
        byte[] content;
        // A missing file or directory means an empty catalog; an empty or oversized file counts as
        // damaged.
        try { content = ReadBoundedFile(_catalogPath, MaximumCatalogBytes); }
        catch (FileNotFoundException) { return new(); }
        catch (DirectoryNotFoundException) { return new(); }
        catch (InvalidDataException exception) { throw Problem(CertificateCatalogProblem.CatalogDamaged, "The certificate catalog cannot be read. It has been left unchanged.", exception); }
        try
        {
            using var document = JsonDocument.Parse(content, new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            // Only the exact field set is accepted; an extra or repeated field rejects the file.
            RequireProperties(root, "version", "certificates");
            // A non-numeric version throws InvalidOperationException and a non-integer one
            // FormatException; both are caught below.
            if (root.GetProperty("version").GetInt32() != 1) throw new InvalidDataException("The certificate catalog version is not supported.");
            var certificates = root.GetProperty("certificates");
            if (certificates.ValueKind != JsonValueKind.Array || certificates.GetArrayLength() > MaximumCertificates)
                throw new InvalidDataException("The certificate catalog contains too many certificates or an invalid list.");
            var entries = new List<CertificateCatalogEntry>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonElement item in certificates.EnumerateArray())
            {
                RequireProperties(item, "der", "trusted");
                byte[] der = item.GetProperty("der").GetBytesFromBase64();
                bool trusted = item.GetProperty("trusted").GetBoolean();
                var entry = FromDer(der, trusted, CertificateCatalogSource.KillerPdf);
                // A duplicate fingerprint or a trusted non-authority rejects the whole file rather
                // than skipping the entry.
                if (!seen.Add(entry.Fingerprint) || (trusted && !entry.IsCertificateAuthority))
                    throw new InvalidDataException("The certificate catalog contains duplicate or invalid trust entries.");
                entries.Add(entry);
            }
            return entries;
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException or CryptographicException or InvalidDataException)
        {
            // Mutating methods read before they save, so a damaged catalog throws here and is
            // never overwritten.
            throw Problem(CertificateCatalogProblem.CatalogDamaged, "The certificate catalog cannot be read. It has been left unchanged.", exception);
        }
    }

    private void Save(IReadOnlyList<CertificateCatalogEntry> entries)
    {
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteNumber("version", 1);
            writer.WriteStartArray("certificates");
            foreach (CertificateCatalogEntry entry in entries)
            {
                writer.WriteStartObject();
                writer.WriteBase64String("der", entry.RawData);
                writer.WriteBoolean("trusted", entry.IsTrustedRoot);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // The byte limit can bind before the count limit: 256 certificates of 128 KiB each become
        // about 43.7 MiB as base64, well above 8 MiB.
        if (buffer.Length > MaximumCatalogBytes)
            throw Problem(CertificateCatalogProblem.CatalogFull, "The certificate catalog has reached its storage limit.");
        AtomicFileOutput.Write(_catalogPath, buffer.ToArray());
    }

    /// <summary>
    /// Exclusive open of the lock file, retried every 25 ms for up to 3 seconds; after that the
    /// IOException propagates. The caller must dispose the stream to release the lock.
    /// </summary>
    private FileStream AcquireWriteLock()
    {
        Directory.CreateDirectory(_directory);
        var watch = System.Diagnostics.Stopwatch.StartNew();
        while (true)
        {
            try
            {
                return new FileStream(
                    Path.Combine(_directory, "certificates.lock"),
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException) when (watch.Elapsed < TimeSpan.FromSeconds(3))
            {
                Thread.Sleep(25);
            }
        }
    }

    private static byte[] ReadBoundedFile(string path, int maximumBytes)
    {
        // FileShare.Delete lets other processes delete or rename the file while it is being read.
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
        if (stream.Length <= 0 || stream.Length > maximumBytes)
            throw Problem(CertificateCatalogProblem.TooLarge, "The certificate file is empty or exceeds the size limit.");
        // Cannot overflow, since every caller passes a limit of at most 8 MiB.
        var buffer = new byte[checked((int)stream.Length)];
        stream.ReadExactly(buffer);
        return buffer;
    }

    private static List<CertificateCatalogEntry> ReadImport(byte[] data)
    {
        // A first byte of 0x30 is read as binary DER; anything else is treated as PEM text.
        // ReadBoundedFile never returns an empty array, so data[0] exists.
        if (data[0] == 0x30) return [FromDer(data, false, CertificateCatalogSource.KillerPdf)];
        string text;
        try { text = new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(data); }
        catch (DecoderFallbackException exception) { throw Problem(CertificateCatalogProblem.NotACertificate, "The file does not contain a public DER or PEM certificate.", exception); }
        var remaining = text.AsSpan();
        // A leading byte order mark is dropped before PEM parsing.
        if (!remaining.IsEmpty && remaining[0] == '\uFEFF') remaining = remaining[1..];
        var entries = new List<CertificateCatalogEntry>();
        // Private keys are searched for in the whole text before any block is parsed, so a key
        // between certificate blocks still rejects the file.
        if (HasPrivateKeyBlock(remaining))
            throw Problem(CertificateCatalogProblem.PrivateKey, "PEM files may contain only public CERTIFICATE blocks. Private keys are not accepted.");
        while (PemEncoding.TryFind(remaining, out PemFields field))
        {
            // The label must be exactly CERTIFICATE; for example TRUSTED CERTIFICATE is rejected.
            if (!remaining[field.Label].SequenceEqual("CERTIFICATE".AsSpan()))
                throw Problem(CertificateCatalogProblem.NotACertificate, "PEM files may contain only public CERTIFICATE blocks.");
            if (entries.Count >= MaximumCertificates)
                throw Problem(CertificateCatalogProblem.CatalogFull, $"KillerPDF can store up to {MaximumCertificates} imported certificates.");
            // The size is checked before the base64 text is decoded.
            if (field.DecodedDataLength > MaximumCertificateBytes)
                throw Problem(CertificateCatalogProblem.TooLarge, "The certificate file exceeds the import limits.");
            byte[] decoded = Convert.FromBase64String(new string(remaining[field.Base64Data]));
            entries.Add(FromDer(decoded, false, CertificateCatalogSource.KillerPdf));
            // Text outside the blocks is skipped.
            remaining = remaining[field.Location.End.Value..];
        }
        if (entries.Count == 0) throw Problem(CertificateCatalogProblem.NotACertificate, "The PEM file contains no public certificates.");
        return entries;
    }

    private static bool HasPrivateKeyBlock(ReadOnlySpan<char> text)
    {
        const string begin = "-----BEGIN ";
        int start = text.IndexOf(begin, StringComparison.Ordinal);
        while (start >= 0)
        {
            text = text[(start + begin.Length)..];
            int end = text.IndexOf("-----", StringComparison.Ordinal);
            if (end < 0) return false;
            // Matches any label ending in PRIVATE KEY, such as ENCRYPTED PRIVATE KEY or RSA
            // PRIVATE KEY. An unterminated BEGIN line ends the search with false.
            if (text[..end].EndsWith("PRIVATE KEY", StringComparison.Ordinal)) return true;
            text = text[end..];
            start = text.IndexOf(begin, StringComparison.Ordinal);
        }
        return false;
    }

    private static CertificateCatalogEntry FromDer(byte[] data, bool trusted, CertificateCatalogSource source)
    {
        if (data.Length is <= 0 or > MaximumCertificateBytes)
            throw Problem(CertificateCatalogProblem.TooLarge, "A certificate is empty or exceeds the size limit.");
        try
        {
            // PFX content is rejected before it is loaded.
            var type = X509Certificate2.GetCertContentType(data);
            if (type == X509ContentType.Pfx) throw Problem(CertificateCatalogProblem.PrivateKey, "Only public certificates can be imported. Private keys and PFX files are not accepted.");
            if (type != X509ContentType.Cert) throw Problem(CertificateCatalogProblem.NotACertificate, "The file must contain a single public certificate, not a certificate bundle.");
            using var certificate = X509CertificateLoader.LoadCertificate(data);
            if (certificate.HasPrivateKey) throw Problem(CertificateCatalogProblem.PrivateKey, "Only public certificates can be imported. Private keys and PFX files are not accepted.");
            // Requiring the re-encoded bytes to equal the input rejects trailing data or any
            // encoding other than the exact DER that gets stored.
            if (!data.AsSpan().SequenceEqual(certificate.RawData))
                throw Problem(CertificateCatalogProblem.NotACertificate, "The file must contain only a public DER certificate.");
            // A certificate without a basic constraints extension counts as a non-authority.
            bool certificateAuthority = certificate.Extensions["2.5.29.19"] is X509BasicConstraintsExtension basicConstraints
                && basicConstraints.CertificateAuthority;
            return new(
                certificate.GetCertHashString(HashAlgorithmName.SHA256),
                certificate.Subject,
                certificate.Issuer,
                certificate.NotBefore,
                certificate.NotAfter,
                certificateAuthority,
                trusted,
                source,
                certificate.RawData);
        }
        catch (CryptographicException exception)
        {
            throw Problem(CertificateCatalogProblem.NotACertificate, "The file does not contain a readable public certificate.", exception);
        }
    }

    private static void RequireProperties(JsonElement element, params string[] names)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new InvalidDataException("The certificate catalog has an invalid record.");
        var expected = new HashSet<string>(names, StringComparer.Ordinal);
        foreach (JsonProperty property in element.EnumerateObject())
        {
            // A repeated name fails here because its first occurrence already removed it from the
            // set.
            if (!expected.Remove(property.Name)) throw new InvalidDataException("The certificate catalog has unknown or repeated fields.");
        }
        if (expected.Count > 0) throw new InvalidDataException("The certificate catalog is missing required fields.");
    }
}
