/*
 * Keeps proof presets as one JSON catalog file in a directory, with a backup beside it. Writers
 * take an exclusive lock file first, then read the catalog, apply a change and write the result to
 * a temporary file. That file then replaces the catalog, and the old catalog is kept under a
 * backup name. Readers do not take the lock, and they fall back to the backup when the current
 * catalog is damaged. ProofLibraryGate supplies the lock, retrying while another process holds it.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using KillerPdf.Engine;
using KillerPdf.Engine.ColorManagement;

namespace KillerPDF.Services;

/// <summary>Durable proof presets; an unreadable catalog falls back to its backup.</summary>
public sealed partial class ProofPresetLibrary
{
    /// <summary>
    /// The path is resolved once in the constructor, so a later change of the current directory
    /// does not move the library.
    /// </summary>
    private readonly string _directory;
    /// <summary>
    /// Save checks this cap before it adds a preset, and Update checks it again after any change.
    /// </summary>
    internal const int MaximumPresets = 128;

    public ProofPresetLibrary(string directory)
    {
        _directory = Path.GetFullPath(directory);
    }

    public ProofPresetLibrary() : this(AppDataPaths.ProofPresetsDirectory) { }
    private string CatalogPath => Path.Combine(_directory, "proof-presets.json");

    public void Save(PdfProofPreset preset, bool replaceExisting = false)
    {
        ArgumentNullException.ThrowIfNull(preset);
        Update(presets =>
        {
            // Names match case-insensitively, so "Draft" and "draft" count as one preset.
            int index = presets.FindIndex(item => string.Equals(item.Name, preset.Name, StringComparison.OrdinalIgnoreCase));
            // An exception thrown in here passes out of Update unwrapped, and nothing is written.
            // Replacing an existing preset never counts against the cap.
            if (index >= 0 && !replaceExisting) throw new InvalidOperationException("A proof preset with this name already exists.");
            if (index < 0 && presets.Count >= MaximumPresets) throw new InvalidOperationException("The proof preset library is limited to 128 presets.");
            if (index >= 0) presets[index] = preset; else presets.Add(preset);
        });
    }

    internal void Update(Action<List<PdfProofPreset>> change)
    {
        // IO and access errors become one IOException with no inner exception. Other errors, such
        // as the cap check, pass through unchanged.
        try
        {
            Directory.CreateDirectory(_directory);
            using FileStream gate = ProofLibraryGate.Open(Path.Combine(_directory, "presets.lock"), FileMode.OpenOrCreate);
            List<PdfProofPreset> presets;
            // Once the list was read from the backup, the damaged catalog is moved aside as
            // .recovery rather than over the good .bak file.
            bool recoveredReadableBackup = false;
            // A missing catalog reads as empty. A damaged one raises FormatException and falls
            // back to the backup.
            try { presets = ReadCatalog(CatalogPath, true).ToList(); }
            catch (FormatException) { presets = ReadPrevious().ToList(); recoveredReadableBackup = true; }
            change(presets);
            // This guard also covers internal callers whose change adds several presets at once.
            if (presets.Count > MaximumPresets) throw new InvalidOperationException("The proof preset library is limited to 128 presets.");
            using MemoryStream content = new();
            using (Utf8JsonWriter writer = new(content))
            {
                writer.WriteStartObject();
                writer.WriteNumber("schemaVersion", 1);
                writer.WriteStartArray("presets");
                // Each preset's JSON is validated as it is written rather than copied in blindly.
                foreach (PdfProofPreset item in presets) writer.WriteRawValue(item.ToJson(indented: false), false);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            // The 32-hex-digit Guid makes a clash with a stale temporary file unlikely, and
            // CreateNew refuses to overwrite one.
            string temporaryPath = $"{CatalogPath}.tmp-{Guid.NewGuid():N}";
            try
            {
                using (FileStream output = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    output.Write(content.ToArray());
                    // The bytes are flushed to disk before the swap, so the new catalog is not
                    // empty if the system stops just after it.
                    output.Flush(flushToDisk: true);
                }
                // File.Replace installs the new file and renames the old catalog to the backup
                // name in one call. File.Move is used when there is no catalog yet.
                if (File.Exists(CatalogPath)) File.Replace(temporaryPath, CatalogPath, CatalogPath + (recoveredReadableBackup ? ".recovery" : ".bak"));
                else File.Move(temporaryPath, CatalogPath);
            }
            finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { throw new IOException("The proof preset library could not be updated."); }
    }

    private IReadOnlyList<PdfProofPreset> ReadPrevious()
    {
        // A missing backup and a damaged backup both yield an empty list.
        try { return ReadCatalog(CatalogPath + ".bak", true); }
        catch (FormatException) { return Array.Empty<PdfProofPreset>(); }
    }

    /// <summary>Restores the backup catalog as the current catalog.</summary>
    public IReadOnlyList<PdfProofPreset> RestorePrevious()
    {
        try
        {
            using FileStream gate = ProofLibraryGate.Open(Path.Combine(_directory, "presets.lock"), FileMode.OpenOrCreate);
            // Here a missing backup is an error: its FileNotFoundException becomes the IOException
            // below. A damaged backup's FormatException is not caught and reaches the caller.
            IReadOnlyList<PdfProofPreset> recovered = ReadCatalog(CatalogPath + ".bak", false);
            using MemoryStream content = new();
            using (Utf8JsonWriter writer = new(content))
            {
                writer.WriteStartObject(); writer.WriteNumber("schemaVersion", 1); writer.WriteStartArray("presets");
                foreach (PdfProofPreset item in recovered) writer.WriteRawValue(item.ToJson(indented: false), false);
                writer.WriteEndArray(); writer.WriteEndObject();
            }
            string temporaryPath = $"{CatalogPath}.tmp-{Guid.NewGuid():N}";
            try
            {
                using (FileStream output = new(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { output.Write(content.ToArray()); output.Flush(flushToDisk: true); }
                // The displaced current catalog goes to .recovery, so the .bak copy stays in place
                // for another restore.
                if (File.Exists(CatalogPath)) File.Replace(temporaryPath, CatalogPath, CatalogPath + ".recovery"); else File.Move(temporaryPath, CatalogPath);
            }
            finally { if (File.Exists(temporaryPath)) File.Delete(temporaryPath); }
            return recovered;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { throw new IOException("The previous proof preset library could not be restored."); }
    }

    /// <summary>
    /// Reads a catalog as <see cref="Update"/> writes it. A missing file is an empty catalog when
    /// <paramref name="missingIsEmpty"/>, and otherwise throws its FileNotFoundException; a damaged
    /// one throws FormatException, so the callers can turn to the backup.
    /// </summary>
    private static IReadOnlyList<PdfProofPreset> ReadCatalog(string path, bool missingIsEmpty)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path), new JsonDocumentOptions { MaxDepth = 8 });
            JsonElement root = document.RootElement;
            // An unknown schema version is not damage to recover from, as in the profile library.
            if (root.GetProperty("schemaVersion").GetInt32() != 1) throw new NotSupportedException("The proof preset library schema is unsupported.");
            // A missing property raises KeyNotFoundException and a wrong JSON kind raises
            // InvalidOperationException. Both become FormatException below.
            return root.GetProperty("presets").EnumerateArray().Select(item => PdfProofPreset.FromJson(item.GetRawText())).ToList().AsReadOnly();
        }
        catch (Exception error) when (missingIsEmpty && error is FileNotFoundException or DirectoryNotFoundException) { return []; }
        catch (Exception error) when (error is JsonException or InvalidOperationException or KeyNotFoundException) { throw new FormatException("The proof preset library is damaged."); }
    }

    public IReadOnlyList<PdfProofPreset> GetPresets()
    {
        // No lock is taken here, so a read can run while a writer holds the gate.
        try { return ReadCatalog(CatalogPath, true); }
        catch (FormatException) { return ReadPrevious(); }
    }
}

internal static class ProofLibraryGate
{
    private const int Attempts = 10;
    /// <summary>
    /// The open stream, with FileShare.None, is the lock and is held until it is disposed. Waits
    /// grow as 20, 40, 80, 160 ms and then stay at 320 ms. That is about 1.9 s over nine waits,
    /// after which the tenth failure propagates.
    /// </summary>
    internal static FileStream Open(string path, FileMode mode)
    {
        for (int attempt = 0; ; attempt++)
        {
            try { return new FileStream(path, mode, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException error) when (attempt < Attempts - 1 && IsSharingViolation(error)) { System.Threading.Thread.Sleep(20 << Math.Min(attempt, 4)); }
        }
    }
    private static bool IsSharingViolation(IOException error)
    {
        // The low 16 bits of HResult hold the Win32 code; 32 and 33 are the sharing and lock
        // violations.
        int code = error.HResult & 0xffff;
        return code is 32 or 33;
    }
}

public sealed record ProofProfileEntry(string Name, string ContentSha256);
public sealed record ProofProfileResolution(PdfDocumentProofSettings? Settings, ProofProfileResolutionKind Kind);
