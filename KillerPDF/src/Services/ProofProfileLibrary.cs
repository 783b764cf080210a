/*
 * Keeps an on-disk library of ICC colour profiles, each stored as a file named by its content
 * SHA-256 digest and listed, with a display name, in a JSON manifest. Import checks a profile,
 * stores it while holding a gate opened on library.lock, then rewrites the manifest atomically,
 * falling back to the backup manifest when the current one is damaged. Lookups read a stored file
 * by digest and reload it, accepting it only when its recomputed digest still matches the file
 * name. A separate small JSON file records which stored CMYK profile is the working CMYK space,
 * and its write time and size give a cheap change stamp.
 */
using System.IO;
using System.Text.Json;
using KillerPdf.Engine.ColorManagement;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Rendering;

namespace KillerPDF.Services;

public sealed class ProofProfileLibrary
{
    private readonly string _directory;
    /// <summary>
    /// The directory is made absolute once, so every derived path stays the same even if the
    /// process working directory changes later.
    /// </summary>
    public ProofProfileLibrary(string directory) => _directory = Path.GetFullPath(directory);
    public ProofProfileLibrary() : this(AppDataPaths.ProofProfilesDirectory) { }
    private string ManifestPath => Path.Combine(_directory, "profiles.json");
    private string GatePath => Path.Combine(_directory, "library.lock");

    public ProofProfileEntry Import(string name, ReadOnlyMemory<byte> data)
    {
        // Names are 1 to 128 characters and contain no control characters; ReadManifest applies
        // the same rule, so any name written here can be read back.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128 || name.Any(char.IsControl)) throw new ArgumentException("A profile name must contain 1 to 128 characters without controls.", nameof(name));
        // 33,554,432 bytes is 32 MiB, the same cap used when reading a stored profile back.
        if (data.Length > 33_554_432) throw new FormatException("The ICC profile exceeds the 32 MiB input limit.");
        var bytes = data.ToArray();
        var profile = PdfColorProfile.Load(bytes);
        // Resizes the stored copy to the profile size that the ICC header declares in its first
        // four big-endian bytes; for example, 600 input bytes declaring 560 are stored as 560
        // bytes.
        Array.Resize(ref bytes, System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(bytes));
        try
        {
            Directory.CreateDirectory(_directory);
            using var gate = ProofLibraryGate.Open(GatePath, FileMode.OpenOrCreate);
            // Set when the current manifest is damaged and the entries come from the .bak copy; it
            // routes the replaced manifest to .recovery so the good backup is not overwritten.
            var recovery = false;
            List<ProofProfileEntry> profiles;
            try { profiles = ReadManifest(ManifestPath).ToList(); }
            catch (FormatException)
            {
                profiles = ReadPreviousManifest().ToList();
                recovery = true;
            }
            // Duplicates are matched by content digest, so importing the same bytes under a new
            // name returns the existing entry with its original name.
            var entry = profiles.FirstOrDefault(item => item.ContentSha256 == profile.ContentSha256) ?? new ProofProfileEntry(name, profile.ContentSha256);
            if (!profiles.Any(item => item.ContentSha256 == entry.ContentSha256))
            {
                // The manifest limit of 128 entries matches the cap ReadManifest enforces, so a
                // manifest written here never fails on reading.
                if (profiles.Count >= 128) throw new InvalidOperationException("The proof profile library is limited to 128 profiles.");
                profiles.Add(entry);
            }
            var profilePath = Path.Combine(_directory, $"{entry.ContentSha256}.icc");
            var existed = File.Exists(profilePath);
            var totalBytes = (long)bytes.Length;
            // The count starts at 1 only for a new file, because an existing target is also
            // counted in the loop. With 128 files already present, a new profile reaches 129 on
            // the last file and is refused.
            var profileCount = existed ? 0 : 1;
            foreach (var existingPath in Directory.EnumerateFiles(_directory, "*.icc"))
            {
                if (++profileCount > 128) throw new InvalidOperationException("The proof profile library is limited to 128 copies.");
                // The file being replaced is left out of the size total, since its bytes are about
                // to be overwritten by the new copy already counted in totalBytes.
                if (!string.Equals(existingPath, profilePath, StringComparison.OrdinalIgnoreCase))
                {
                    var length = new FileInfo(existingPath).Length;
                    // 268,435,456 bytes is 256 MiB. The check is written as a subtraction so the
                    // running total cannot overflow before the comparison is made.
                    if (length > 268_435_456L - totalBytes) throw new InvalidOperationException("The proof profile library exceeds its 256 MiB storage limit.");
                    totalBytes += length;
                }
            }
            // Records whether a new profile file reached disk, so a failed manifest write can
            // remove it and not leave a file that no manifest entry lists.
            var wrote = false;
            try
            {
                // The profile is written before the manifest, so a listed digest never precedes
                // its file on disk.
                WriteAtomic(profilePath, bytes, overwrite: existed);
                wrote = true;
                using var stream = new MemoryStream();
                using (var writer = new Utf8JsonWriter(stream))
                {
                    writer.WriteStartObject(); writer.WriteNumber("schemaVersion", 1); writer.WriteStartArray("profiles");
                    foreach (var item in profiles) { writer.WriteStartObject(); writer.WriteString("name", item.Name); writer.WriteString("contentSha256", item.ContentSha256); writer.WriteEndObject(); }
                    writer.WriteEndArray(); writer.WriteEndObject();
                }
                // When a manifest already exists, File.Replace keeps the previous version as the
                // backup that GetProfiles and Import fall back to.
                WriteAtomic(ManifestPath, stream.ToArray(), backup: ManifestPath + (recovery ? ".recovery" : ".bak"));
                return entry;
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                // Only a file this call created is deleted; a file that existed before holds the
                // same digest and stays.
                if (wrote && !existed) File.Delete(profilePath);
                throw;
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { throw new IOException("The proof profile library could not be updated."); }
    }

    /// <summary>
    /// Falls back to the .bak manifest when the current one is damaged, and returns an empty list
    /// when neither file exists.
    /// </summary>
    public IReadOnlyList<ProofProfileEntry> GetProfiles()
    {
        try { return ReadManifest(ManifestPath); }
        catch (FormatException) { return ReadPreviousManifest(); }
    }

    private IReadOnlyList<ProofProfileEntry> ReadPreviousManifest()
    {
        // A damaged backup yields an empty library rather than an error, so a double corruption
        // still lets the caller continue.
        try { return ReadManifest(ManifestPath + ".bak"); } catch (FormatException) { return []; }
    }

    private static IReadOnlyList<ProofProfileEntry> ReadManifest(string path)
    {
        try
        {
            // The manifest is capped at 1 MiB and a JSON depth of 8 before any of it is
            // interpreted.
            using var document = JsonDocument.Parse(ReadBoundedFile(path, 1_048_576), new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            ValidateProperties(root, "schemaVersion", "profiles");
            if (root.GetProperty("schemaVersion").GetInt32() != 1) throw new NotSupportedException("The proof profile library schema is unsupported.");
            var profiles = new List<ProofProfileEntry>(); var digests = new HashSet<string>(StringComparer.Ordinal);
            foreach (var element in root.GetProperty("profiles").EnumerateArray())
            {
                ValidateProperties(element, "name", "contentSha256");
                var name = element.GetProperty("name").GetString();
                var digest = element.GetProperty("contentSha256").GetString();
                // A digest must be exactly 64 hex characters, which also keeps the .icc file name
                // built from it confined to this directory.
                if (string.IsNullOrWhiteSpace(name) || name.Length > 128 || name.Any(char.IsControl) || digest is null || digest.Length != 64 || digest.Any(static character => !char.IsAsciiHexDigit(character))) throw new FormatException();
                // Digests are upper-cased before the duplicate check, so "ab…" and "AB…" count as
                // the same entry.
                digest = digest.ToUpperInvariant();
                // Checking Count == 128 before adding rejects a 129th entry.
                if (!digests.Add(digest) || profiles.Count == 128) throw new FormatException();
                profiles.Add(new ProofProfileEntry(name, digest));
            }
            return profiles.AsReadOnly();
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return []; }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { throw new IOException("The proof profile library could not be read."); }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException or KeyNotFoundException or FormatException or OverflowException) { throw new FormatException("The proof profile library is damaged or has invalid settings."); }
    }

    /// <summary>
    /// Every outcome returns a resolution: the preset's own fallback with a reason kind, or the
    /// stored profile as Matched.
    /// </summary>
    public ProofProfileResolution Resolve(PdfProofPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        // A preset with no printer digest never touches the library.
        if (preset.PrinterProfileSha256 is null) return new ProofProfileResolution(preset.ResolveProfile(null), ProofProfileResolutionKind.NotSelected);
        byte[] bytes;
        // FileMode.Open means a library that was never created surfaces as FileNotFoundException
        // and resolves as Missing. The digest names no other file: a preset holds 64 hex digits
        // or none (PdfProofPreset refuses anything else, so FromJson throws FormatException).
        try { using (ProofLibraryGate.Open(GatePath, FileMode.Open)) bytes = ReadBoundedFile(Path.Combine(_directory, preset.PrinterProfileSha256 + ".icc"), 33_554_432); }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException) { return new ProofProfileResolution(preset.ResolveProfile(null), ProofProfileResolutionKind.Missing); }
        catch (FormatException) { return new ProofProfileResolution(preset.ResolveProfile(null), ProofProfileResolutionKind.Invalid); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return new ProofProfileResolution(preset.ResolveProfile(null), ProofProfileResolutionKind.Unreadable); }
        PdfColorProfile profile;
        try { profile = PdfColorProfile.Load(bytes); }
        catch (Exception exception) when (exception is FormatException or NotSupportedException) { return new ProofProfileResolution(preset.ResolveProfile(null), ProofProfileResolutionKind.Invalid); }
        // The file exists but its contents no longer hash to its name, so it is reported as
        // Changed rather than used.
        if (profile.ContentSha256 != preset.PrinterProfileSha256) return new ProofProfileResolution(preset.ResolveProfile(null), ProofProfileResolutionKind.Changed);
        return new ProofProfileResolution(preset.ResolveProfile(profile), ProofProfileResolutionKind.Matched);
    }
    /// <summary>
    /// Holds the working CMYK choice outside the manifest, so changing the choice does not rewrite
    /// the profile list.
    /// </summary>
    private string WorkingCmykPath => Path.Combine(_directory, "working-cmyk.json");

    /// <summary>
    /// A change stamp for the saved choice, or zero when no choice exists, or -1 when the choice
    /// file cannot be inspected. No profile is opened — deciding whether detection must run has to
    /// stay a file-metadata read.
    /// </summary>
    internal long GetWorkingCmykChoiceStamp()
    {
        try
        {
            var file = new FileInfo(WorkingCmykPath);
            // Shifting the length by 48 bits mixes it into the timestamp, so a rewrite with the
            // same write time but a different size still changes the stamp; OR-ing in 1 keeps an
            // existing file from ever yielding 0, which means no choice.
            return file.Exists ? file.LastWriteTimeUtc.Ticks ^ (file.Length << 48) | 1L : 0L;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return -1L; }
    }

    /// <summary>Every stored profile whose header declares a CMYK data space.</summary>
    public IReadOnlyList<ProofProfileEntry> GetCmykProfiles()
        => GetProfiles().Where(entry => Header(entry.ContentSha256).DeviceSpace == "CMYK").ToList().AsReadOnly();

    /// <summary>
    /// Every stored profile that can drive a print device: class <c>prtr</c> with an RGB data
    /// space.
    /// </summary>
    public IReadOnlyList<ProofProfileEntry> GetRgbPrinterProfiles()
        => GetProfiles().Where(entry =>
        {
            // ICC header bytes 12–15 hold the device class and 16–19 the data colour space;
            // signatures are four characters, hence the trailing space in "RGB ". An unreadable or
            // too-short file gives nulls and is excluded.
            var header = Header(entry.ContentSha256);
            return header.ProfileClass == "prtr" && header.DeviceSpace == "RGB ";
        }).ToList().AsReadOnly();

    /// <summary>Loads one stored profile by its digest, or null when it is absent or unusable.</summary>
    public PdfColorProfile? LoadProfile(string? contentSha256)
    {
        // Only a 64-digit hex string is accepted before a path is composed. IO errors other than a
        // missing file or directory propagate to the caller.
        if (contentSha256 is null || contentSha256.Length != 64 || contentSha256.Any(static c => !char.IsAsciiHexDigit(c))) return null;
        var digest = contentSha256.ToUpperInvariant();
        try
        {
            byte[] bytes;
            using (ProofLibraryGate.Open(GatePath, FileMode.Open)) bytes = ReadBoundedFile(Path.Combine(_directory, digest + ".icc"), 33_554_432);
            var profile = PdfColorProfile.Load(bytes);
            // A stored file whose recomputed digest differs from its name is treated as absent.
            return profile.ContentSha256 == digest ? profile : null;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException or FormatException or NotSupportedException) { return null; }
    }

    /// <summary>
    /// The digest of the one profile the app opens as its working CMYK space, or null when none is
    /// chosen (or the choice itself cannot be read).
    /// </summary>
    public string? GetWorkingCmykProfileSha256()
    {
        // Unlike ResolveWorkingCmykProfile, this method turns lock and permission failures into
        // null as well.
        try { return ReadWorkingCmykChoice(); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Missing, malformed or unknown-schema choices give null, but IO and access errors propagate;
    /// ResolveWorkingCmykProfile relies on this so its caller retries later.
    /// </summary>
    private string? ReadWorkingCmykChoice()
    {
        try
        {
            // The choice file is capped at 4 KiB and a JSON depth of 4.
            using var document = JsonDocument.Parse(ReadBoundedFile(WorkingCmykPath, 4096), new JsonDocumentOptions { MaxDepth = 4 });
            ValidateProperties(document.RootElement, "schemaVersion", "contentSha256");
            if (document.RootElement.GetProperty("schemaVersion").GetInt32() != 1) return null;
            var digest = document.RootElement.GetProperty("contentSha256").GetString();
            return digest is not null && digest.Length == 64 && digest.All(char.IsAsciiHexDigit) ? digest.ToUpperInvariant() : null;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException or JsonException or InvalidOperationException or KeyNotFoundException or FormatException) { return null; }
    }

    /// <summary>
    /// Saves (or, with null, clears) the working CMYK profile. The profile must already be in the
    /// library as a CMYK profile — stored profiles are the only thing that can be trusted to open,
    /// and it stops the setting ever pointing at arbitrary path-like input.
    /// </summary>
    public void SetWorkingCmykProfile(string? contentSha256)
    {
        // Membership is checked case-insensitively through GetCmykProfiles before the gate is
        // taken, so only a digest already stored with a CMYK header can be saved.
        if (contentSha256 is not null && !GetCmykProfiles().Any(entry => string.Equals(entry.ContentSha256, contentSha256, StringComparison.OrdinalIgnoreCase)))
            throw new ArgumentException("The working CMYK profile must be a CMYK profile in this library.", nameof(contentSha256));
        try
        {
            Directory.CreateDirectory(_directory);
            using var gate = ProofLibraryGate.Open(GatePath, FileMode.OpenOrCreate);
            // Clearing deletes the choice file, which makes the stamp 0 and ReadWorkingCmykChoice
            // return null.
            if (contentSha256 is null) { File.Delete(WorkingCmykPath); return; }
            using var stream = new MemoryStream();
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                writer.WriteNumber("schemaVersion", 1);
                // The digest is saved upper-case to match the stored file names and the comparison
                // in ResolveWorkingCmykProfile.
                writer.WriteString("contentSha256", contentSha256.ToUpperInvariant());
                writer.WriteEndObject();
            }
            WriteAtomic(WorkingCmykPath, stream.ToArray(), overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        { throw new IOException("The working CMYK profile could not be saved."); }
    }

    /// <summary>
    /// Loads the working CMYK profile for a render, or null when none is chosen. Any reason it
    /// cannot be used — the profile deleted or damaged, not a CMYK profile any more, damaged
    /// choice — yields null: the render must still produce its output. A locked or denied file
    /// throws IOException or UnauthorizedAccessException, so WorkingCmykProfiles.Current renders
    /// without it and asks again next time instead of keeping null.
    /// </summary>
    public PdfColorProfile? ResolveWorkingCmykProfile()
    {
        // The choice is read before the gate is opened; only reading the profile file happens
        // under the gate.
        var digest = ReadWorkingCmykChoice();
        if (digest is null) return null;
        try
        {
            byte[] bytes;
            using (ProofLibraryGate.Open(GatePath, FileMode.Open)) bytes = ReadBoundedFile(Path.Combine(_directory, digest + ".icc"), 33_554_432);
            var profile = PdfColorProfile.Load(bytes);
            // The digest check catches a replaced file, and the space check catches a profile that
            // is no longer CMYK.
            if (profile.ContentSha256 != digest || profile.DeviceColorSpaceSignature != "CMYK") return null;
            // Any ArgumentException raised while building render options with this profile is
            // caught below and yields null instead of failing a later render.
            _ = new PdfRenderOptions(1, 1, false, true, true, 536_870_912L) { WorkingCmykProfile = profile };
            return profile;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException or FormatException or NotSupportedException or ArgumentException) { return null; }
    }

    /// <summary>
    /// Reads only the first 20 header bytes, so listing by class or space never loads whole
    /// profiles.
    /// </summary>
    private (string? ProfileClass, string? DeviceSpace) Header(string contentSha256)
    {
        try
        {
            using var stream = File.OpenRead(Path.Combine(_directory, contentSha256 + ".icc"));
            Span<byte> header = stackalloc byte[20];
            stream.ReadExactly(header);
            return (System.Text.Encoding.ASCII.GetString(header[12..16]), System.Text.Encoding.ASCII.GetString(header[16..20]));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return (null, null); }
    }

    /// <summary>
    /// Requires the object's property names to be exactly the given set: an unknown name, a
    /// repeated name or a missing one throws FormatException. For example, {"name":…} alone fails
    /// because contentSha256 is absent.
    /// </summary>
    private static void ValidateProperties(JsonElement element, params string[] names)
    {
        var found = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject()) { if (!names.Contains(property.Name, StringComparer.Ordinal) || !found.Add(property.Name)) throw new FormatException(); }
        if (found.Count != names.Length) throw new FormatException();
    }
    /// <summary>
    /// The length is checked before the buffer is allocated, so an oversized file is rejected
    /// without being read.
    /// </summary>
    private static byte[] ReadBoundedFile(string path, int maximum)
    {
        using var stream = File.OpenRead(path);
        if (stream.Length > maximum) throw new FormatException("The proof library file exceeds its size limit.");
        var bytes = new byte[(int)stream.Length]; stream.ReadExactly(bytes);
        // A byte remaining after the declared length means the file grew during the read; a file
        // that shrank makes ReadExactly throw instead.
        if (stream.ReadByte() != -1) throw new FormatException("The proof library file changed while it was read.");
        return bytes;
    }
    /// <summary>
    /// Writes to a unique temporary file and then moves or replaces it over the destination, so
    /// readers see either the old or the new contents.
    /// </summary>
    private static void WriteAtomic(string destination, byte[] bytes, bool overwrite = true, string? backup = null)
    {
        // The GUID suffix keeps concurrent writers from sharing a temporary file, and CreateNew
        // refuses any name that already exists.
        var temporary = destination + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(flushToDisk: true); }
            // File.Replace is used only when the destination exists, since it needs one to back
            // up. Otherwise Move runs, and with overwrite false it throws if another writer
            // created the destination first.
            if (backup is not null && File.Exists(destination)) { File.Replace(temporary, destination, backup); return; }
            File.Move(temporary, destination, overwrite);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
