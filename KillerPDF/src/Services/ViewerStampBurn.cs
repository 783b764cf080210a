/*
 * Burns a stamp spec into a temporary copy of a source PDF, keeps the resulting bytes in memory,
 * and records which pages the numbering and watermark ranges cover. Create does all the file work
 * once. The instance then lazily opens an engine document and a content document from the same
 * bytes under one lock. Matches and MatchesDocument let callers decide whether an existing burn
 * still fits a path, spec and rotation set.
 */
namespace KillerPDF.Services;

/// <summary>Immutable stamp-only PDF overlay for the preview.</summary>
internal sealed class ViewerStampBurn
{
    private readonly byte[] _bytes;
    private readonly HashSet<int> _covered;
    private KillerPdf.Engine.Documents.PdfDocument? _document;
    private PdfContentDocument? _content;
    /// <summary>
    /// Guards the lazy opens of both cached documents and, in ReadContent, the read callback
    /// itself.
    /// </summary>
    private readonly Lock _sync = new();

    private ViewerStampBurn(
        string sourcePath,
        StampSpec spec,
        IReadOnlyDictionary<int, int> rotations,
        byte[] bytes,
        HashSet<int> covered)
    {
        // A new Guid per burn, so two burns built from equal inputs still differ.
        Id = Guid.NewGuid();
        SourcePath = sourcePath;
        Spec = spec;
        Rotations = rotations;
        _bytes = bytes;
        _covered = covered;
    }

    internal Guid Id { get; }

    /// <summary>
    /// A stamp that actually reaches a float frame. Image watermarks are withheld there:
    /// the viewer has no proven whole-page fallback, so the clean engine render is preferred.
    /// </summary>
    internal bool DrawsInFloatFrames => !Spec.WmEnabled || !Spec.WmIsImage;

    /// <summary>Null when float frames are requested and this burn does not draw in them.
    /// The caller then targets the unburned document, so the frame is not rasterised once
    /// for a preview nobody sees.</summary>
    internal ViewerStampBurn? ForRender(bool floatFrames) =>
        floatFrames && !DrawsInFloatFrames ? null : this;

    internal string SourcePath { get; }
    internal StampSpec Spec { get; }
    internal IReadOnlyDictionary<int, int> Rotations { get; }
    internal IReadOnlyCollection<int> CoveredPages => _covered;

    internal bool Covers(int pageIndex)
        => _covered.Contains(pageIndex);

    internal KillerPdf.Engine.Documents.PdfDocument Document
    {
        get
        {
            using var _ = _sync.EnterScope();
            // The stream is read-only over _bytes, so opening cannot alter the burned bytes.
            return _document ??= KillerPdf.Engine.Documents.PdfDocument.OpenWithCompatibilityRecovery(
                new MemoryStream(_bytes, false));
        }
    }

    internal byte[] Bytes => _bytes;

    internal T ReadContent<T>(Func<PdfContentDocument, T> read)
    {
        // The callback runs inside the lock, so a slow read blocks Document and other ReadContent
        // calls on this burn.
        using var _ = _sync.EnterScope();
        var document = _content ??= PdfContentDocument.Open(_bytes);
        return read(document);
    }

    internal bool Matches(
        string sourcePath,
        StampSpec spec,
        IReadOnlyDictionary<int, int> rotations)
        => string.Equals(SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase)
           && SameSpec(Spec, spec)
           && SameRotations(Rotations, rotations);

    /// <summary>
    /// Ignores the spec, for callers that only need the same file and page turns.
    /// </summary>
    internal bool MatchesDocument(string sourcePath,
        IReadOnlyDictionary<int, int> rotations)
        => string.Equals(SourcePath, sourcePath, StringComparison.OrdinalIgnoreCase)
           && SameRotations(Rotations, rotations);

    internal static ViewerStampBurn Create(
        string sourcePath,
        StampSpec spec,
        IReadOnlyDictionary<int, int> rotations,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentNullException.ThrowIfNull(spec);
        var cloned = spec.Clone();
        // Copying the map means later changes to the caller's rotations cannot alter what Matches
        // compares against.
        var rotatedPages = new Dictionary<int, int>(rotations);
        string temp = Path.Combine(
            Path.GetTempPath(),
            $"killerpdf-stamped-{Guid.NewGuid():N}.pdf");
        byte[] bytes;
        try
        {
            // The burn works on a path, so it runs on a uniquely named temp copy and the source
            // file is never written.
            File.Copy(sourcePath, temp, true);
            cancellationToken.ThrowIfCancellationRequested();
            // Empty annotation and tuple maps are passed, so no annotations are burned in along
            // with the stamp.
            PdfEngineBurn.Burn(temp, new Dictionary<int, List<PageAnnotation>>(),
                new Dictionary<int, (int R, int G)>(),
                cloned, null, rotatedPages, false, false, cancellationToken,
                // Redact and flatten are document-level passes and cannot run one page at a
                // time. The viewer has already woven the page draft into sourcePath.
                false, true, true);
            // Read back before the finally block deletes the temp file.
            bytes = File.ReadAllBytes(temp);
        }
        finally
        {
            // IO and access failures on delete are swallowed so they cannot replace the burn's own
            // result or exception.
            try { File.Delete(temp); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        // The page count comes from a separate open of the burned bytes, not from the cached
        // Document.
        int pageCount = KillerPdf.Engine.Documents.PdfPageInformation.Read(
            KillerPdf.Engine.Documents.PdfDocument.OpenWithCompatibilityRecovery(
                new MemoryStream(bytes, false))).Count;
        // With neither numbering nor watermark enabled the set stays empty and Covers is false for
        // every page.
        var covered = new HashSet<int>();
        if (cloned.NumbersEnabled)
            covered.UnionWith(PdfBurn.StampPageRange(cloned.NumRange, pageCount));
        if (cloned.WmEnabled)
            covered.UnionWith(PdfBurn.StampPageRange(cloned.WmRange, pageCount));
        return new ViewerStampBurn(sourcePath, cloned, rotatedPages, bytes, covered);
    }

    /// <summary>
    /// Compares every public instance field with Equals, so a reference-typed field without its own
    /// Equals matches only the same instance; properties are not compared.
    /// </summary>
    internal static bool SameSpec(StampSpec a, StampSpec b)
        => ReferenceEquals(a, b)
           || SpecFields.All(field => Equals(field.GetValue(a), field.GetValue(b)));

    /// <summary>
    /// Read once by reflection and reused for every comparison.
    /// </summary>
    static readonly System.Reflection.FieldInfo[] SpecFields =
        typeof(StampSpec).GetFields(System.Reflection.BindingFlags.Instance |
                                    System.Reflection.BindingFlags.Public);

    /// <summary>
    /// Checked in both directions so a page present in only one map is compared against 0: {3: 360}
    /// matches an empty map, {3: 90} does not.
    /// </summary>
    static bool SameRotations(IReadOnlyDictionary<int, int> a,
        IReadOnlyDictionary<int, int> b)
    {
        // Normalises to 0..359, negatives included: -90 becomes 270 and 450 becomes 90.
        static int Turn(int value) => (value % 360 + 360) % 360;
        foreach (var (pageIndex, rotation) in a)
            if (Turn(rotation) != Turn(b.TryGetValue(pageIndex, out int other) ? other : 0))
                return false;
        foreach (var (pageIndex, rotation) in b)
            if (Turn(rotation) != Turn(a.TryGetValue(pageIndex, out int other) ? other : 0))
                return false;
        return true;
    }
}
