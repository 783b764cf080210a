using System.Text.Json;

namespace KillerPDF.Services;

/// What the render process's loss brings next; the process's own opening
/// (<c>App.EnterRenderRecoverySession</c>): one document comes back as it left, folders of what
/// cannot be rejoined come back to be saved from, and whatever survives comes back as material
/// rather than as an exit.
internal static class RenderFailureRecovery
{
    /// The render thread's failure HRESULT (0x88980406) as a signed value.
    internal const int RenderThreadFailureHResult = unchecked((int)0x88980406);

    /// The switch that names a process whose durable owner has a reason to recover.
    internal const string RecoverySwitch = "--render-recovery";

    /// What a later session would restore from: the previous settings minus every original
    /// among the recovered, with the active tab left wherever still referring to a document
    /// that remains. Keys it has no opinion on are absent, not nulled.
    internal static IReadOnlyDictionary<string, string?> SessionSettingsWithout(
        Func<string, string?> read, IEnumerable<RecoveredDocument> recovered)
    {
        // A recovered document with no original adds the empty string, which matches none of the
        // non-empty values kept below.
        var originals = new HashSet<string>(recovered.Select(document =>
            document.OriginalPath ?? ""), StringComparer.OrdinalIgnoreCase);
        var patch = new Dictionary<string, string?>(StringComparer.Ordinal);
        foreach (var key in new[] { "OpenTabs", "OpenTabsB" })
        {
            var list = read(key);
            // A missing or empty list is left out of the patch rather than written back.
            if (list is null || list.Length == 0) continue;
            var kept = list.Split('|').Where(path => !originals.Contains(path)).ToArray();
            // An emptied list is nulled so the key is cleared rather than kept with no paths.
            patch[key] = kept.Length > 0 ? string.Join("|", kept) : null;
        }
        foreach (var key in new[] { "LastFile", "ActiveTab", "ActiveTabB" })
        {
            var kept = read(key);
            // Only a pointer at a recovered original is nulled; any other value is not in the
            // patch, so it stays as it was.
            if (kept is { Length: > 0 } && originals.Contains(kept)) patch[key] = null;
        }
        return patch;
    }

    /// What is done with the document the render service lost: a read-only one is not written,
    /// and a protected one only while its protection can still seal it.
    internal static RecoveryRoute Route(bool readOnly, bool protectedSource, OpenedProtection protection)
    {
        // Read-only wins over protection: such a document is never written, even when it could be
        // sealed.
        if (readOnly) return RecoveryRoute.NotWritten;
        if (!protectedSource) return RecoveryRoute.Plain;
        return protection.CanSeal ? RecoveryRoute.UnderItsEncryption : RecoveryRoute.NotWritten;
    }

    /// The copy is taken from the snapshot, sealed under the document's own encryption when the
    /// route asks for it.
    internal static void WriteCopy(string snapshot, string copy, RecoveryRoute route, OpenedProtection protection)
    {
        // File.Copy without overwrite throws if the copy already exists, so a recovery never
        // replaces an earlier copy.
        if (route == RecoveryRoute.UnderItsEncryption) protection.Seal(snapshot, copy);
        else File.Copy(snapshot, copy, overwrite: false);
    }

    /// Whether a document can be returned home: a protected document only while its
    /// protection can still seal.
    internal static bool MayReturnHome(RecoveredDocument document, OpenedProtection reopened) =>
        !document.Protected || reopened.CanSeal;

    /// <summary>
    /// Walks the InnerException chain and recurses into every AggregateException branch, since the
    /// failure may be wrapped at any depth.
    /// </summary>
    internal static bool IsRenderThreadFailure(Exception exception)
    {
        for (var e = exception; e is not null; e = e.InnerException)
        {
            if (e is System.Runtime.InteropServices.COMException && e.HResult == RenderThreadFailureHResult)
                return true;
            if (e is AggregateException aggregate)
                foreach (var inner in aggregate.InnerExceptions)
                    if (IsRenderThreadFailure(inner)) return true;
        }
        return false;
    }

    /// One recovery's folder, nested rather than sharing a root with any other recovery.
    internal static string CreateFolder(string root)
    {
        // Time plus six hex digits of a new Guid keeps two recoveries in the same second from
        // sharing a folder.
        var folder = Path.Combine(root, "Recovery",
            DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture)
            + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// Every candidate root already resolved to a full, separator-trimmed, deduplicated path, so
    /// the resolution can be tested without reaching the file system.
    internal static IReadOnlyList<string> FolderRoots(string userRoot, string localRoot, string systemTemp) =>
        new[] { userRoot, localRoot, Path.Combine(systemTemp, "KillerPDF") }
            .Select(root => Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

    /// <summary>
    /// Tries each root in order and returns the first folder made; null only when every root failed
    /// with one of the listed errors.
    /// </summary>
    internal static string? CreateFolder(IEnumerable<string> roots)
    {
        foreach (var root in roots)
        {
            try { return CreateFolder(root); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                or NotSupportedException or ArgumentException) { }
        }
        return null;
    }

    /// <summary>
    /// Index is zero-based; the prefix is one-based and two digits, so index 0 with name "a.pdf"
    /// gives "01-a.pdf".
    /// </summary>
    internal static string CopyPath(string folder, string name, int index)
    {
        var stem = Path.GetFileNameWithoutExtension(string.IsNullOrWhiteSpace(name) ? "document" : name);
        foreach (var invalid in Path.GetInvalidFileNameChars()) stem = stem.Replace(invalid, '_');
        // A name that reduces to no stem, such as ".pdf", falls back to "document".
        if (stem.Length == 0) stem = "document";
        return Path.Combine(folder, $"{index + 1:00}-{stem}.pdf");
    }

    internal static string WriteManifest(string folder, IReadOnlyList<RecoveredDocument> documents)
    {
        var path = Path.Combine(folder, "recovery.json");
        // Written whole through AtomicFileOutput so a reader never sees a half-written manifest.
        AtomicFileOutput.Write(path, JsonSerializer.SerializeToUtf8Bytes(documents));
        return path;
    }

    internal static IReadOnlyList<RecoveredDocument> ReadManifest(string path)
    {
        try
        {
            // The trailing separator stops a sibling folder sharing the prefix from passing the
            // StartsWith test.
            var folder = Path.GetFullPath(Path.GetDirectoryName(path)!) + Path.DirectorySeparatorChar;
            return (JsonSerializer.Deserialize<List<RecoveredDocument>>(File.ReadAllBytes(path)) ?? [])
                // Keep only entries inside the folder that wrote the manifest whose copy exists or
                // whose failure is recorded.
                .FindAll(d => !string.IsNullOrEmpty(d.RecoveredPath)
                    && Path.GetFullPath(d.RecoveredPath).StartsWith(folder, StringComparison.OrdinalIgnoreCase)
                    && (File.Exists(d.RecoveredPath) || d.RecoveryError is not null));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or JsonException or ArgumentException or NotSupportedException) { return []; }
    }

    /// Where a document that could not be carried over is named: from where it lived rather than
    /// from the title that shows why there is nothing to name it by.
    internal static string LostName(string? originalFile, string? suggestedName, string untitled) =>
        string.IsNullOrEmpty(originalFile) ? suggestedName ?? untitled : Path.GetFileName(originalFile);

    internal static string LostNote(string? originalFile, string? suggestedName, string untitled, string reason) =>
        LostName(originalFile, suggestedName, untitled) + ": " + reason;

    internal static string DocumentName(RecoveredDocument document) =>
        Path.GetFileName(document.OriginalPath ?? document.SuggestedName ?? document.RecoveredPath);

    internal static string ProblemNote(RecoveredDocument document) =>
        $"{DocumentName(document)}: " + string.Join("; ", (document.RecoveryError ?? "")
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Null means nothing to report: reopened with no errors and no skipped pictures; a bare name
    /// means it simply did not reopen.
    /// </summary>
    internal static string? RestartLine(RecoveredDocument document, string picturesFormat, bool reopened, string? openError)
    {
        var notes = new List<string>();
        if (document.RecoveryError is not null)
            notes.AddRange(document.RecoveryError.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries));
        if (openError is not null) notes.Add(openError);
        if (document.SkippedPictures > 0) notes.Add(string.Format(picturesFormat, document.SkippedPictures));
        if (notes.Count > 0) return $"{DocumentName(document)}: " + string.Join("; ", notes);
        return reopened ? null : DocumentName(document);
    }

    internal static string JoinNotes(IEnumerable<string> notes) => string.Join("\n", notes);
}
