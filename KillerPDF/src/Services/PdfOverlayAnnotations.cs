/*
 * Keeps editable overlay models (text, cover, highlight, ink, signature and image) as JSON beside
 * the native PDF content, so they can be loaded for editing again later. Models are stored in one
 * of two ways: per native annotation under a /KillerPDFOverlay dictionary (Attach, AttachAll), or
 * as page-level batches handled by PdfEditablePageOverlayEditor (AppendPageBatches). Read collects
 * both kinds, and TakeEditableTail also strips them out of the file, returning the models with the
 * remaining bytes. Every payload is checked for JSON size and structure, value ranges, and an
 * exact round trip against the model type. Per-annotation payloads are also bound to the page
 * frame and to a SHA-256 fingerprint of the annotation, so stale metadata is ignored rather than
 * trusted.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Editing;
using KillerPdf.Engine.Signing;
using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Writing;

namespace KillerPDF.Services;

/// <summary>Own native comments and appearances carrying editable overlay metadata.</summary>
public static partial class PdfOverlayAnnotations
{
    /// <summary>
    /// Key of the payload dictionary inside a native annotation. Fingerprint skips this key at the
    /// top level, so adding or replacing the payload leaves the hash unchanged.
    /// </summary>
    private static readonly PdfName MetadataName = Name("KillerPDFOverlay");
    /// <summary>
    /// Shared by every serialize and deserialize call. The depth of 32 matches the JsonDocument
    /// parses below, and unknown members in input raise JsonException, which Unsupported treats as
    /// malformed data.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        IgnoreReadOnlyProperties = true,
        MaxDepth = 32,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };
    /// <summary>
    /// 8 MiB (8 × 1024 × 1024) cap on one encoded payload. It is checked before writing and again
    /// before parsing.
    /// </summary>
    private const int MaximumPayload = 8_388_608;
    /// <summary>
    /// Caps records per batch or chunk, and is reused as the limit for erase strokes, signature
    /// strokes and vectors, and Fingerprint's node budget.
    /// </summary>
    private const int MaximumRecords = 10_000;
    /// <summary>
    /// Node budget per payload, enforced by ValidateJson and estimated ahead of time by BatchFits.
    /// </summary>
    private const int MaximumJsonValues = 300_000;
    /// <summary>
    /// A BatchItem serializes as an object plus Kind and HistoryId, giving 3 nodes; its Model is
    /// counted separately.
    /// </summary>
    private const int ItemJsonValues = 3;
    /// <summary>
    /// A BatchEnvelope is one object with ten properties (Version through UserUnit, plus the Items
    /// array), giving 1 + 10 = 11 nodes.
    /// </summary>
    private const int EnvelopeJsonValues = 11;

    /// <summary>
    /// Wraps a single page's annotations as a one-element batch list.
    /// </summary>
    internal static byte[] AppendPageBatch(
        PdfDocument document,
        int pageIndex,
        int renderWidth,
        int renderHeight,
        int rotation,
        IReadOnlyList<PageAnnotation> annotations,
        PdfContentStreamBuilder content,
        string description)
        => AppendPageBatches(document,
        [
            new(pageIndex, renderWidth, renderHeight, rotation, annotations, content, description),
        ]);

    /// <summary>
    /// Builds one unit per batch against the current page frames, then appends them all in one
    /// editor call. Any validation failure in BatchUnit propagates, so no batch is written.
    /// </summary>
    internal static byte[] AppendPageBatches(PdfDocument document, IReadOnlyList<OverlayPageBatch> batches)
    {
        IReadOnlyList<PdfPageInformation> pages = PdfPageInformation.Read(document);
        var units = batches.Select(batch => BatchUnit(pages, batch)).ToArray();
        return PdfEditablePageOverlayEditor.AppendMany(document, units);
    }

    /// <summary>
    /// Picks the placed annotations (images and signatures) that cannot share one batch payload. If
    /// the raw image text of the whole list is at most 1 MiB, nothing is rejected. Otherwise it
    /// reserves 64 KiB, adds the exact sizes of the non-placed models, then admits placed models
    /// greedily in list order. For example, with 65_536 + 100_000 already used, a placed model of
    /// 8_300_000 bytes would reach 8_465_536 and is rejected, while a later one of 1_000_000 still
    /// fits. A placed model that fails validation is rejected as well.
    /// </summary>
    internal static HashSet<PageAnnotation> UnbatchablePlaced(IReadOnlyList<PageAnnotation> annotations)
    {
        var rejected = new HashSet<PageAnnotation>();
        if (annotations.Sum(static annotation =>
            annotation is ImageAnnotation image ? (long)image.ImageData.Length
                : annotation is SignatureAnnotation { ImageData: { } data } ? data.Length : 0) <= 1_048_576)
        {
            return rejected;
        }
        // 64 KiB allowance for the envelope and page fields.
        long used = 65_536;
        var placed = new List<PlacedAnnotation>();
        foreach (PageAnnotation annotation in annotations)
        {
            // Non-placed models are always counted first, so only images and signatures compete
            // for the remaining space.
            if (annotation is PlacedAnnotation image) placed.Add(image);
            else used += ModelSize(annotation);
        }
        foreach (PlacedAnnotation annotation in placed)
        {
            long size;
            try
            {
                ValidateModel(annotation);
                size = ModelSize(annotation);
            }
            catch (Exception error) when (Unsupported(error))
            {
                rejected.Add(annotation);
                continue;
            }
            if (used + size > MaximumPayload) rejected.Add(annotation);
            else used += size;
        }
        return rejected;
    }

    /// <summary>
    /// Decides quickly whether a list can be written as one batch. Node counts are exact, via
    /// JsonValuesOf. Bytes are first estimated as 1_024 per item, 64 per geometry point, 6 per text
    /// character (the longest JSON escape) and the raw image text length. For example, 100 ink
    /// strokes of 500 points give 65_536 + 100 × 33_024 = 3_367_936, which is within the 4 MiB
    /// estimate, so no exact sizing is done. Only estimates above 4 MiB fall back to summing exact
    /// ModelSize values against MaximumPayload.
    /// </summary>
    internal static bool BatchFits(IReadOnlyList<PageAnnotation> annotations)
    {
        if (annotations.Count is > MaximumRecords or 0) return false;
        const long reserved = EnvelopeJsonValues;
        long used = 65_536, values = reserved;
        try
        {
            foreach (PageAnnotation annotation in annotations)
            {
                ValidateModel(annotation);
                // Geometry counts the points that serialize as separate objects, for the
                // 64-byte-per-point estimate.
                long geometry = annotation switch
                {
                    InkAnnotation value => value.Points.Count,
                    HighlightAnnotation { Erases: { } erases } => erases.Sum(erase => (long)erase.Points.Count),
                    SignatureAnnotation value => value.Strokes.Sum(stroke => (long)stroke.Count),
                    _ => 0,
                };
                values += ItemJsonValues + JsonValuesOf(annotation);
                if (values > MaximumJsonValues) return false;
                used =
                    used + 1_024 + geometry * 64 +
                    (annotation switch
                    {
                        TextAnnotation value => (long)value.Content.Length * 6,
                        ImageAnnotation { ImageData: { } data } => data.Length,
                        SignatureAnnotation value =>
                            (long)(value.ImageData?.Length ?? 0) +
                            (value.Vectors is null ? 0 : value.Vectors.Sum(vector => (long)vector.Data.Length * 6)),
                        _ => 0,
                    });
            }
            if (values > MaximumJsonValues) return false;
            if (used <= 4_194_304) return true;
            long exact = 65_536;
            foreach (PageAnnotation annotation in annotations) exact += ModelSize(annotation);
            return exact <= MaximumPayload;
        }
        catch (Exception error) when (Unsupported(error)) { return false; }
    }

    /// <summary>
    /// Counts the nodes a model serializes to. A string is one node however long it is, so base64
    /// image data over 4_096 characters is swapped for "A" to avoid serializing megabytes. The
    /// annotation is mutated during the call, and the finally block restores the data even if
    /// serialization throws.
    /// </summary>
    static long JsonValuesOf(PageAnnotation annotation)
    {
        if (annotation is ImageAnnotation { ImageData: { } data } image && data.Length > 4_096)
        {
            string original = image.ImageData;
            image.ImageData = "A";
            try { return CountOf(annotation); }
            finally { image.ImageData = original; }
        }
        if (annotation is SignatureAnnotation { ImageData: { } signature } signed && signature.Length > 4_096)
        {
            string original = signed.ImageData!;
            signed.ImageData = "A";
            try { return CountOf(annotation); }
            finally { signed.ImageData = original; }
        }
        return CountOf(annotation);
    }
    static long CountOf(PageAnnotation annotation)
        => CountJsonValues(JsonSerializer.SerializeToElement(annotation, ModelType(Kind(annotation)), Json));
    /// <summary>
    /// Counts every element, containers included, but not property names. For example, {"a":[1,2]}
    /// counts 1 + 1 + 2 = 4.
    /// </summary>
    static long CountJsonValues(JsonElement element)
    {
        long count = 1;
        if (element.ValueKind == JsonValueKind.Object)
            foreach (JsonProperty property in element.EnumerateObject()) count += CountJsonValues(property.Value);
        else if (element.ValueKind == JsonValueKind.Array)
            foreach (JsonElement value in element.EnumerateArray()) count += CountJsonValues(value);
        return count;
    }
    /// <summary>
    /// Exact UTF-8 size of the model, plus 128 bytes for the Kind and HistoryId wrapper around it.
    /// </summary>
    static long ModelSize(PageAnnotation annotation)
        => JsonSerializer.SerializeToUtf8Bytes(annotation, ModelType(Kind(annotation)), Json).Length + 128;
    /// <summary>
    /// Turns one page batch into an editor unit. Every model must belong to the batch's page and
    /// carry a distinct HistoryId. Each is serialized as its concrete type, so kind-specific fields
    /// are kept. The envelope stores the page box, rotation and user unit, and ReadPageBatches
    /// drops the batch if any of these later differ.
    /// </summary>
    static PdfEditablePageOverlayUnit BatchUnit(
        IReadOnlyList<PdfPageInformation> pages,
        OverlayPageBatch batch)
    {
        var (pageIndex, renderWidth, renderHeight, rotation, annotations, content, description) = batch;
        ValidateCanvas(renderWidth, renderHeight, rotation);
        int count = annotations.Count;
        if (count is > MaximumRecords or 0) throw new ArgumentException("Invalid overlay batch size.");
        PdfPageInformation page = pages[pageIndex];
        HashSet<Guid> identities = [];
        var items = annotations.Select(annotation =>
        {
            ValidateModel(annotation);
            if (annotation.PageIndex != pageIndex || !identities.Add(annotation.HistoryId))
                throw new ArgumentException("Invalid overlay batch identity.");
            string kind = Kind(annotation);
            return new BatchItem(kind, annotation.HistoryId,
                JsonSerializer.SerializeToElement(annotation, ModelType(kind), Json));
        }).ToArray();
        // Version 2 marks a batch containing a source-PDF image, and the reader insists that such
        // an image is still present.
        byte[] encoded = JsonSerializer.SerializeToUtf8Bytes(new BatchEnvelope(
            annotations.Any(IsSourcePdfImage) ? 2 : 1,
            renderWidth, renderHeight, rotation,
            page.Left, page.Bottom, page.Width, page.Height, page.UserUnit, items), Json);
        if (encoded.Length > MaximumPayload) throw new ArgumentException("Overlay batch exceeds the payload limit.");
        // Runs the reader's own structural checks on the exact bytes, so nothing is written that
        // ReadPageBatches would refuse.
        using (JsonDocument parsed = JsonDocument.Parse(encoded,
            new JsonDocumentOptions { MaxDepth = 32 })) ValidateJson(parsed.RootElement);
        return new(pageIndex, page.Width, page.Height, content, encoded, description, rotation);
    }
    /// <summary>
    /// Decodes every page-level overlay independently. Any Unsupported failure, or any skip
    /// condition (oversized payload, unknown version, bad item count, changed page frame), drops
    /// only that overlay.
    /// </summary>
    static IReadOnlyList<PageBatch> ReadPageBatches(PdfDocument document)
    {
        var result = new List<PageBatch>();
        IReadOnlyList<PdfEditablePageOverlay> overlays = PdfEditablePageOverlayEditor.Read(document);
        if (overlays.Count == 0) return result;
        IReadOnlyList<PdfPageInformation> pages = PdfPageInformation.Read(document);
        foreach (PdfEditablePageOverlay overlay in overlays)
        {
            try
            {
                if (overlay.EditingData.Length > MaximumPayload) continue;
                using (JsonDocument parsed = JsonDocument.Parse(overlay.EditingData,
                    new JsonDocumentOptions { MaxDepth = 32 })) ValidateJson(parsed.RootElement);
                var envelope = JsonSerializer.Deserialize<BatchEnvelope>(overlay.EditingData.Span, Json)
                    ?? throw new InvalidOperationException("Missing overlay batch.");
                // An empty Items array or one over MaximumRecords is skipped rather than treated
                // as an error.
                if (envelope.Version is not (1 or 2) || envelope.Items is not { Length: > 0 and <= MaximumRecords }) continue;
                ValidateCanvas(envelope.RenderWidth, envelope.RenderHeight, envelope.Rotation);
                PdfPageInformation page = pages[overlay.PageIndex];
                if (envelope.Rotation != page.Rotation || envelope.Left != page.Left || envelope.Bottom != page.Bottom ||
                    envelope.Width != page.Width || envelope.Height != page.Height ||
                    envelope.UserUnit != page.UserUnit) continue;
                HashSet<Guid> identities = [];
                List<OverlayRecord> records = [];
                foreach (BatchItem item in envelope.Items)
                {
                    // A missing item, an empty HistoryId or a duplicate HistoryId throws, which
                    // discards the whole batch, not just the item.
                    if (item is null || item.HistoryId == Guid.Empty || !identities.Add(item.HistoryId))
                        throw new ArgumentException("Invalid overlay batch identity.");
                    var model = JsonSerializer.Deserialize(item.Model, ModelType(item.Kind), Json) as PageAnnotation
                        ?? throw new InvalidOperationException("Missing overlay model.");
                    // Re-serializing the model and comparing it with the stored JSON rejects input
                    // with missing fields or values the deserializer would change.
                    ValidateShape(item.Model, JsonSerializer.SerializeToElement(model, ModelType(item.Kind), Json));
                    if (model.PageIndex != overlay.PageIndex) throw new ArgumentException("Invalid overlay page.");
                    model.HistoryId = item.HistoryId;
                    ValidateModel(model);
                    // Batch records get annotation index -1 because they are not native
                    // annotations, and they carry the overlay's form object number instead.
                    records.Add(new(model, envelope.RenderWidth, envelope.RenderHeight, envelope.Rotation,
                        -1, overlay.FormObjectNumber));
                }
                // A version 2 batch whose records contain no source-PDF image is ignored.
                if (envelope.Version == 2 && !records.Any(static record => IsSourcePdfImage(record.Annotation))) continue;
                result.Add(new(overlay, records.AsReadOnly()));
            }
            catch (Exception error) when (Unsupported(error)) { }
        }
        return result.AsReadOnly();
    }

    /// <summary>
    /// Strict entry point. The first invalid record throws and nothing is written, and it is an
    /// error if no record attaches.
    /// </summary>
    public static byte[] Attach(PdfDocument document, IReadOnlyList<OverlayWriteRecord> records)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(records);
        int count = records.Count;
        if (count is 0 or > MaximumRecords) throw new ArgumentException("Supply between 1 and 10000 new annotations.", nameof(records));
        return AttachChunk(document, records, false)
            ?? throw new InvalidOperationException("No overlay metadata was attached.");
    }
    /// <summary>
    /// Lenient bulk form. Records are attached in chunks of 10_000, and the bytes are reopened
    /// after each chunk so every incremental update builds on the one before. For example, 25_000
    /// records give chunks at offsets 0, 10_000 and 20_000. A chunk that attaches nothing leaves
    /// the bytes unchanged.
    /// </summary>
    internal static byte[] AttachAll(byte[] bytes, IReadOnlyList<OverlayWriteRecord> records)
    {
        for (int offset = 0; offset < records.Count; offset += MaximumRecords)
            bytes = AttachChunk(PdfDocument.Open(bytes), records.Skip(offset).Take(MaximumRecords).ToArray(), true) ?? bytes;
        return bytes;
    }

    /// <summary>
    /// Writes each record's editing metadata into its native annotation, all in one incremental
    /// update, as /KillerPDFOverlay &lt;&lt; /V 1|2 /Data (json) &gt;&gt;: exactly the shape TryRead
    /// accepts, checked against the reader's limits before it is written. The fingerprint is taken
    /// from the annotation as it stands; the entry added is the one part the fingerprint leaves
    /// out. Lenient: a record that cannot be written is skipped instead of failing the chunk. Null
    /// when nothing was attached.
    /// </summary>
    static byte[]? AttachChunk(PdfDocument document, IReadOnlyList<OverlayWriteRecord> records, bool lenient)
    {
        IReadOnlyList<PdfPageInformation> pages = PdfPageInformation.Read(document);
        var update = new PdfIncrementalUpdateBuilder(document);
        int attached = 0;
        foreach (OverlayWriteRecord record in records)
        {
            try
            {
                // A null record throws ArgumentException, so lenient mode skips it as well.
                PageAnnotation model = record?.Annotation ?? throw new ArgumentException("Missing overlay record.");
                ValidateModel(model);
                ValidateCanvas(record.RenderWidth, record.RenderHeight, record.Rotation);
                if (document.Resolve(record.ObjectNumber) is not PdfDictionary annotation)
                    throw new ArgumentException("The overlay record names no annotation.");
                PdfPageInformation page = pages[model.PageIndex];
                string kind = Kind(model);
                byte[] encoded = JsonSerializer.SerializeToUtf8Bytes(new Envelope(kind, model.HistoryId,
                    record.RenderWidth, record.RenderHeight, record.Rotation, page.Left, page.Bottom, page.Width, page.Height,
                    page.UserUnit, Fingerprint(document, annotation), JsonSerializer.SerializeToElement(model, ModelType(kind), Json)), Json);
                if (encoded.Length > MaximumPayload) throw new ArgumentException("Overlay metadata exceeds the payload limit.");
                using (JsonDocument parsed = JsonDocument.Parse(encoded, new JsonDocumentOptions { MaxDepth = 32 }))
                    ValidateJson(parsed.RootElement);
                var payload = new PdfDictionary([
                    new(Name("V"), new PdfInteger(IsSourcePdfImage(model) ? 2 : 1)),
                    new(Name("Data"), new PdfString(encoded)),
                ]);
                // Writes a copy of the annotation with any earlier payload removed, so reattaching
                // replaces the entry instead of duplicating it.
                update.ReplaceObject(record.ObjectNumber, new PdfDictionary(annotation.Where(entry => !entry.Key.Equals(MetadataName))
                    .Append(new(MetadataName, payload))));
                attached++;
            }
            catch (Exception error) when (lenient && Unsupported(error)) { }
        }
        // A null result becomes an exception in Attach and keeps the previous bytes in AttachAll.
        return attached == 0 ? null : update.Build();
    }

    /// <summary>
    /// Collects every readable per-annotation record in comment order, then every batch record. A
    /// comment whose metadata fails its checks is skipped, but a failure outside TryRead, such as
    /// reading page frames, yields an empty list.
    /// </summary>
    public static IReadOnlyList<OverlayRecord> Read(PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        var result = new List<OverlayRecord>();
        try
        {
            IReadOnlyList<PdfPageInformation> pages = PdfPageInformation.Read(document);
            foreach (PdfCommentInfo comment in PdfCommentReader.Read(document, true, []))
            {
                OverlayRecord? record = TryRead(document, comment, pages[comment.PageIndex]);
                if (record is not null) result.Add(record);
            }
            foreach (PageBatch batch in ReadPageBatches(document)) result.AddRange(batch.Records);
        }
        catch (Exception error) when (Unsupported(error)) { return []; }
        return result.AsReadOnly();
    }

    /// <summary>Strip the trailing editable overlay annotations and page batches, returning them with the remaining bytes.</summary>
    public static OverlayExtraction TakeEditableTail(byte[] sourceBytes, PdfDocument document)
    {
        ArgumentNullException.ThrowIfNull(sourceBytes);
        ArgumentNullException.ThrowIfNull(document);
        // Reuses an already opened document. sourceBytes is what is returned when nothing is taken
        // out.
        return TakeEditableTail(sourceBytes, () => document);
    }

    public static OverlayExtraction TakeEditableTail(byte[] sourceBytes)
    {
        ArgumentNullException.ThrowIfNull(sourceBytes);
        return TakeEditableTail(sourceBytes, () => PdfDocument.Open(sourceBytes));
    }

    /// <summary>
    /// Encrypted documents and documents carrying a certification permission are returned
    /// untouched. Any Unsupported failure also returns the original bytes with no records.
    /// </summary>
    static OverlayExtraction TakeEditableTail(byte[] sourceBytes, Func<PdfDocument> open)
    {
        try
        {
            PdfDocument document = open();
            if (document.IsEncrypted || PdfSignatureReader.ReadCertificationPermission(document) is not null)
                return new(sourceBytes, []);
            IReadOnlyList<PdfPageInformation>? pages = null;
            // All comments are read up front and grouped by page, so each page's annotations can
            // be looked up by index.
            var comments = PdfCommentReader.Read(document, true, []).ToLookup(comment => comment.PageIndex);
            var records = new List<OverlayRecord>();
            var editor = new PdfIncrementalAnnotationEditor(document);
            IReadOnlyList<int>? counts = null;
            HashSet<(int PageIndex, int AnnotationIndex)>? marked = null;
            // Only pages where at least one comment carries a payload are visited, in page order.
            // Page frames, annotation counts and redaction marks are loaded lazily, on the first
            // such page.
            foreach (var group in comments.Where(group => group.Any(comment => CarriesOverlayMetadata(document, comment))).OrderBy(static group => group.Key))
            {
                int pageIndex = group.Key;
                var byIndex = group.ToDictionary(static comment => comment.AnnotationIndex);
                pages ??= PdfPageInformation.Read(document);
                counts ??= PdfCommentReader.ReadPageAnnotationCounts(document);
                marked ??= PdfRedactionMarkReader.Read(document).Select(static mark => (mark.PageIndex, mark.AnnotationIndex)).ToHashSet();
                int count = counts[pageIndex];
                var selected = new List<OverlayRecord>();
                bool success = false;
                // Walks the page's annotations from last to first, stepping over redaction marks.
                // It stops at the first annotation that is not a comment or has no payload, so
                // only a contiguous trailing run is taken.
                for (int index = count - 1; index >= 0; --index)
                {
                    if (marked.Contains((pageIndex, index))) continue;
                    if (!byIndex.TryGetValue(index, out PdfCommentInfo? comment)) break;
                    if (comment.ObjectNumber is not { } objectNumber ||
                        document.Resolve(objectNumber) is not PdfDictionary annotation ||
                        !annotation.ContainsKey(MetadataName)) break;
                    OverlayRecord? record = TryRead(document, comment, pages[pageIndex]);
                    // If an annotation that carries a payload fails TryRead (for example, a stale
                    // fingerprint), the flag is set and the page's whole selection is discarded,
                    // so nothing on that page is removed.
                    if (record is null) { success = true; break; }
                    selected.Add(record);
                }
                if (success) continue;
                // Removal happens highest index first, in the order the records were collected.
                foreach (OverlayRecord record in selected) editor.RemoveAnnotationAt(pageIndex, record.AnnotationIndex);
                // Reversed so the records end up in page order.
                records.AddRange(selected.AsEnumerable().Reverse());
            }
            // The stripped file is built and reopened only when something was removed.
            byte[] stripped = records.Count == 0 ? sourceBytes : editor.Build();
            PdfDocument strippedDocument = records.Count == 0 ? document : PdfDocument.Open(stripped);
            IReadOnlyList<PageBatch> batches = ReadPageBatches(strippedDocument);
            IReadOnlyList<int> remainingCounts = batches.Count == 0
                ? Array.Empty<int>() : PdfCommentReader.ReadPageAnnotationCounts(strippedDocument);
            var remainingMarks = batches.Count == 0 ? null
                : PdfRedactionMarkReader.Read(strippedDocument).ToLookup(static mark => mark.PageIndex);
            // A batch is restorable only when every annotation still on its page is a redaction
            // mark. For example, 3 remaining annotations with 3 marks qualify, but 4 with 3 marks
            // do not.
            var restorableBatches = batches.Where(batch =>
                remainingCounts[batch.Overlay.PageIndex] == remainingMarks![batch.Overlay.PageIndex].Count()).ToArray();
            if (restorableBatches.Length > 0)
            {
                stripped = PdfEditablePageOverlayEditor.Remove(strippedDocument, restorableBatches.Select(batch => batch.Overlay).ToArray());
                // Batch records are placed ahead of the per-annotation records.
                records.InsertRange(0, restorableBatches.SelectMany(batch => batch.Records));
            }
            return records.Count == 0
                ? new(sourceBytes, [])
                : new(stripped, records.AsReadOnly());
        }
        catch (Exception error) when (Unsupported(error)) { return new(sourceBytes, []); }
    }

    /// <summary>
    /// Checks only that the payload key is present, not whether the payload is valid.
    /// </summary>
    static bool CarriesOverlayMetadata(PdfDocument document, PdfCommentInfo comment)
        => comment.ObjectNumber is { } objectNumber &&
            document.Resolve(objectNumber) is PdfDictionary annotation && annotation.ContainsKey(MetadataName);

    /// <summary>
    /// Returns null instead of throwing for anything malformed or stale. The payload must be
    /// exactly /V (1 or 2) and /Data. The envelope's frame must match the current page, and its
    /// fingerprint must match the annotation's current content. The model must round-trip, stay on
    /// the comment's page and match its native annotation.
    /// </summary>
    static OverlayRecord? TryRead(PdfDocument document, PdfCommentInfo comment, PdfPageInformation frame)
    {
        try
        {
            if (comment.ObjectNumber is not { } annotationNumber ||
                document.Resolve(annotationNumber) is not PdfDictionary annotation ||
                !annotation.TryGetValue(MetadataName, out PdfObject? value) ||
                value is not PdfDictionary payload || payload.Count != 2 ||
                !payload.TryGetValue(Name("V"), out PdfObject? version) ||
                version is not PdfInteger { Value: 1 or 2 } declaredVersion ||
                !payload.TryGetValue(Name("Data"), out PdfObject? data) ||
                data is not PdfString { Bytes.Length: <= MaximumPayload } encoded) return null;
            using (JsonDocument parsed = JsonDocument.Parse(encoded.Bytes, new JsonDocumentOptions { MaxDepth = 32 }))
                ValidateJson(parsed.RootElement);
            var envelope = JsonSerializer.Deserialize<Envelope>(encoded.Bytes.Span, Json) ??
                throw new InvalidOperationException("Missing overlay payload.");
            ValidateCanvas(envelope.RenderWidth, envelope.RenderHeight, envelope.Rotation);
            // Any change to the annotation's entries or appearance streams, other than /P and the
            // payload itself, changes the fingerprint and hides the metadata.
            if (envelope.HistoryId == Guid.Empty || envelope.Rotation != frame.Rotation ||
                envelope.Left != frame.Left || envelope.Bottom != frame.Bottom ||
                envelope.Width != frame.Width || envelope.Height != frame.Height ||
                envelope.UserUnit != frame.UserUnit ||
                envelope.Fingerprint != Fingerprint(document, annotation)) return null;
            var model = JsonSerializer.Deserialize(envelope.Model, ModelType(envelope.Kind), Json) as PageAnnotation
                ?? throw new InvalidOperationException("Missing overlay model.");
            ValidateShape(envelope.Model, JsonSerializer.SerializeToElement(model, ModelType(envelope.Kind), Json));
            if (model.PageIndex != comment.PageIndex) return null;
            model.HistoryId = envelope.HistoryId;
            ValidateModel(model);
            // Version 2 is valid only when the model is a source-PDF image.
            if (declaredVersion.Value == 2 && !IsSourcePdfImage(model)) return null;
            ValidateNative(document, annotation, comment, model);
            return new(model, envelope.RenderWidth, envelope.RenderHeight, envelope.Rotation,
                comment.AnnotationIndex, annotationNumber);
        }
        catch (Exception error) when (Unsupported(error)) { return null; }
    }

    /// <summary>
    /// These exception types mean malformed or unsupported data and are swallowed by the readers.
    /// ArgumentNullException and ArgumentOutOfRangeException also match, as subclasses of
    /// ArgumentException, while other exceptions propagate.
    /// </summary>
    static bool Unsupported(Exception error) => error is InvalidOperationException or ArgumentException or JsonException or FormatException or NotSupportedException or OverflowException or IOException;

    /// <summary>
    /// Text models must sit on a FreeText annotation whose Contents equals the text, or is empty
    /// when ReplacementLayers reports the text as not visible. Every other model must sit on a
    /// Stamp. Both need an /AP dictionary whose /N entry resolves to a stream.
    /// </summary>
    static void ValidateNative(PdfDocument document, PdfDictionary annotation, PdfCommentInfo comment, PageAnnotation model)
    {
        if (comment.Subtype != (model is TextAnnotation ? "FreeText" : "Stamp") ||
            model is TextAnnotation text && comment.Contents != (ReplacementLayers.IsVisible(text) ? text.Content : string.Empty) ||
            !annotation.TryGetValue(Name("AP"), out PdfObject? appearances) ||
            Resolve(document, appearances) is not PdfDictionary approximations ||
            !approximations.TryGetValue(Name("N"), out PdfObject? normal) ||
            Resolve(document, normal) is not PdfStream)
            throw new InvalidOperationException("The native annotation does not match the editing representation.");
    }

    /// <summary>
    /// Uses exact type comparison, so a CoverAnnotation is told apart from its HighlightAnnotation
    /// base, and any other subclass throws NotSupportedException.
    /// </summary>
    static string Kind(PageAnnotation value) => value.GetType() == typeof(TextAnnotation) ? "Text"
        : value.GetType() == typeof(CoverAnnotation) ? "Cover"
        : value.GetType() == typeof(HighlightAnnotation) ? "Highlight"
        : value.GetType() == typeof(InkAnnotation) ? "Ink"
        : value.GetType() == typeof(SignatureAnnotation) ? "Signature"
        : value.GetType() == typeof(ImageAnnotation) ? "Image"
        : throw new NotSupportedException("Unsupported overlay kind.");

    /// <summary>
    /// Inverse of Kind. An unknown kind string read from a payload throws NotSupportedException,
    /// which the readers treat as unsupported.
    /// </summary>
    static Type ModelType(string kind) => kind switch
    {
        "Text" => typeof(TextAnnotation), "Cover" => typeof(CoverAnnotation), "Highlight" => typeof(HighlightAnnotation),
        "Ink" => typeof(InkAnnotation), "Signature" => typeof(SignatureAnnotation), "Image" => typeof(ImageAnnotation),
        _ => throw new NotSupportedException("Unsupported overlay kind."),
    };

    /// <summary>
    /// Widths and heights must be within 1..100_000, and rotation must be a right angle. For
    /// example, a 0-wide canvas or a rotation of 45 throws.
    /// </summary>
    static void ValidateCanvas(int width, int height, int rotation)
    {
        if (width is < 1 or > 100_000 || height is < 1 or > 100_000 || rotation is not (0 or 90 or 180 or 270))
            throw new ArgumentException("Invalid overlay canvas.");
    }

    static void ValidateModel(PageAnnotation model)
    {
        // Called only for its throw on unsupported types.
        Kind(model);
        if (model.PageIndex < 0 || model.HistoryId == Guid.Empty || model.PairId is null || model.GroupId is null ||
            model.PairId.Length > 1_024 || model.GroupId.Length > 1_024)
            throw new ArgumentException("Invalid overlay identity.");
        switch (model)
        {
            case TextAnnotation text:
                Point(text.Position); Positive(text.Width); Positive(text.Height); Positive(text.FontSize);
                Number(text.LetterSpacing); Nonnegative(text.BlurRadius);
                if (text.Content is null || text.Content.Length > 1_000_000 ||
                    string.IsNullOrWhiteSpace(text.FontName) || text.FontName.Length > 1_024 ||
                    text.Rotation is not (0 or 90 or 180 or 270)) throw new ArgumentException("Invalid text overlay.");
                break;
            // CoverAnnotation also matches this case and must additionally be fully opaque (ColorA
            // 255) and use the Surface style.
            case HighlightAnnotation highlight:
                if (highlight.Bounds.IsEmpty) throw new ArgumentException("Invalid highlight bounds.");
                Number(highlight.Bounds.X); Number(highlight.Bounds.Y);
                Positive(highlight.Bounds.Width); Positive(highlight.Bounds.Height);
                if (!Enum.IsDefined(highlight.Style) || highlight is CoverAnnotation &&
                    (highlight.ColorA != 255 || highlight.Style != HighlightStyle.Surface))
                    throw new ArgumentException("Invalid highlight style.");
                // Highlights without erase strokes need no further checks.
                if (highlight.Erases is not { } erases) break;
                if (erases.Count > MaximumRecords) throw new ArgumentException("Too many erase strokes.");
                foreach (HighlightErase erase in erases)
                {
                    if (erase is null) throw new ArgumentException("Missing erase stroke.");
                    Positive(erase.Radius); Points(erase.Points);
                }
                break;
            case InkAnnotation ink:
                Positive(ink.StrokeWidth); Points(ink.Points);
                break;
            // Covers both ImageAnnotation and SignatureAnnotation.
            case PlacedAnnotation placed:
                Point(placed.Position); Positive(placed.Scale); Positive(placed.SourceWidth); Positive(placed.SourceHeight);
                if (placed is ImageAnnotation image) Image(image.ImageData);
                if (placed is SignatureAnnotation signature)
                {
                    Positive(signature.StrokeWidth);
                    if (signature.FieldObjectNumber is <= 0 || signature.Strokes is null || signature.Strokes.Count > MaximumRecords)
                        throw new ArgumentException("Invalid signature.");
                    foreach (List<Point> stroke in signature.Strokes) Points(stroke);
                    if (signature.ImageData is not null) Image(signature.ImageData);
                    // A signature without vectors is complete at this point.
                    if ((signature.Vectors) is not { } vectors) break;
                    if (vectors.Count > MaximumRecords) throw new ArgumentException("Too many signature vectors.");
                    foreach (SignatureVector vector in vectors)
                    {
                        if (vector is null || vector.Data is null || vector.Data.Length > 1_000_000 ||
                            vector.LineCap is < 0 or > 2 || vector.LineJoin is < 0 or > 2)
                            throw new ArgumentException("Invalid signature vector.");
                        Nonnegative(vector.StrokeWidth);
                    }
                }
                break;
        }
    }
    static void Point(Point point)
    {
        Number(point.X);
        Number(point.Y);
    }
    static void Points(IReadOnlyList<Point> points)
    {
        if (points is null || points.Count > 100_000) throw new ArgumentException("Invalid overlay points.");
        foreach (Point point in points) Point(point);
    }
    /// <summary>
    /// Rejects NaN, infinities and magnitudes above 10_000_000, so later geometry stays in a
    /// bounded range.
    /// </summary>
    static void Number(double value)
    {
        if (!double.IsFinite(value) || Math.Abs(value) > 10_000_000) throw new ArgumentException("Invalid overlay number.");
    }
    static void Nonnegative(double value)
    {
        Number(value);
        if (value < 0) throw new ArgumentException("Negative overlay size.");
    }
    static void Positive(double value)
    {
        Number(value);
        if (value <= 0) throw new ArgumentException("Nonpositive overlay size.");
    }
    /// <summary>
    /// 7_340_032 base64 characters decode to at most 5_505_024 bytes. Invalid base64 throws
    /// FormatException, which Unsupported catches.
    /// </summary>
    static void Image(string value)
    {
        if (string.IsNullOrEmpty(value) || value.Length > 7_340_032) throw new ArgumentException("Invalid overlay image.");
        _ = Convert.FromBase64String(value);
    }
    /// <summary>
    /// Checks a parsed payload before it is deserialized. It caps total nodes at 300_000, property
    /// names at 128 characters, arrays at 100_000 elements and strings at 7_340_032 characters. It
    /// also rejects duplicate property names, which JsonDocument accepts, and numbers that do not
    /// give a finite double.
    /// </summary>
    static void ValidateJson(JsonElement root)
    {
        int nodes = 0;
        Walk(root);

        void Walk(JsonElement element)
        {
            if (++nodes > MaximumJsonValues) throw new ArgumentException("Overlay metadata contains too many values.");
            switch (element.ValueKind)
            {
                case JsonValueKind.Object:
                    var names = new HashSet<string>(StringComparer.Ordinal);
                    foreach (JsonProperty property in element.EnumerateObject())
                    {
                        if (property.Name.Length > 128 || !names.Add(property.Name))
                            throw new ArgumentException("Invalid overlay property.");
                        Walk(property.Value);
                    }
                    break;
                case JsonValueKind.Array:
                    if (element.GetArrayLength() > 100_000) throw new ArgumentException("Overlay collection exceeds the limit.");
                    foreach (JsonElement value in element.EnumerateArray()) Walk(value);
                    break;
                case JsonValueKind.Number:
                    if (!element.TryGetDouble(out double number) || !double.IsFinite(number)) throw new ArgumentException("Invalid overlay number.");
                    break;
                case JsonValueKind.String:
                    if (element.GetString()!.Length > 7_340_032) throw new ArgumentException("Overlay string exceeds the limit.");
                    break;
            }
        }
    }

    /// <summary>
    /// Compares the stored JSON with the re-serialized model, node by node. Value kinds, property
    /// counts and names, and array lengths must match, and numbers and strings must be equal.
    /// Booleans and nulls are covered by the kind check. For example, "Width":"5" against a numeric
    /// Width fails, but 1.0 against 1 passes because numbers compare as doubles.
    /// </summary>
    static void ValidateShape(JsonElement source, JsonElement normalized)
    {
        if (source.ValueKind != normalized.ValueKind) throw new ArgumentException("Invalid overlay value shape.");
        if (source.ValueKind == JsonValueKind.Object)
        {
            if (source.EnumerateObject().ToArray().Length != normalized.EnumerateObject().Count())
                throw new ArgumentException("Missing overlay properties.");
            foreach (JsonProperty property in normalized.EnumerateObject())
            {
                if (!source.TryGetProperty(property.Name, out JsonElement value)) throw new ArgumentException("Missing overlay property.");
                ValidateShape(value, property.Value);
            }
        }
        else if (source.ValueKind == JsonValueKind.Array)
        {
            if (source.GetArrayLength() != normalized.GetArrayLength()) throw new ArgumentException("Invalid overlay collection shape.");
            for (int index = 0; index < source.GetArrayLength(); ++index) ValidateShape(source[index], normalized[index]);
        }
        else if (source.ValueKind == JsonValueKind.Number && source.GetDouble() != normalized.GetDouble() ||
            source.ValueKind == JsonValueKind.String && source.GetString() != normalized.GetString())
            throw new ArgumentException("Conflicting overlay property values.");
    }

    /// <summary>
    /// Computes a canonical SHA-256 over the annotation's object graph, returned as upper-case hex.
    /// At the top level the payload key and /P are left out. Dictionary keys are sorted ordinally,
    /// and every token is length-prefixed, so "3:end" cannot be confused with other splits of the
    /// same bytes. An indirect object met again hashes as "ref" plus its first-visit ordinal, which
    /// also ends cycles. Exceeding 10_000 nodes, depth 32 or 32 MiB throws NotSupportedException.
    /// </summary>
    static string Fingerprint(PdfDocument document, PdfDictionary annotation)
    {
        IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var references = new Dictionary<(int ObjectNumber, int Generation), int>();
        int nodes = 0, bytes = 0;
        try
        {
            Serialize(annotation, 0, outer: true);
            return Convert.ToHexString(hash.GetHashAndReset());
        }
        finally { hash.Dispose(); }

        void Serialize(PdfObject value, int depth, bool outer = false)
        {
            if (++nodes > MaximumRecords || depth > 32) throw new NotSupportedException("Overlay appearance graph exceeds the structural limit.");
            if (value is PdfIndirectReference reference)
            {
                var key = (reference.ObjectNumber, reference.Generation);
                if (references.TryGetValue(key, out int existing))
                { Update("ref" + existing.ToString(CultureInfo.InvariantCulture)); return; }
                references.Add(key, references.Count);
                PdfObject resolved = document.Resolve(reference);
                // A reference that resolves to null throws here, rather than hashing the same as a
                // literal null.
                if (resolved is PdfNull) throw new NotSupportedException("Missing appearance reference.");
                Update("object");
                Serialize(resolved, depth + 1, false);
                return;
            }
            switch (value)
            {
                case PdfDictionary dictionary:
                    Update("dictionary");
                    foreach (var item in dictionary.OrderBy(static pair => pair.Key.ValueAsLatin1(), StringComparer.Ordinal))
                    {
                        if (outer && (item.Key.Equals(MetadataName) || item.Key.Equals(Name("P")))) continue;
                        Update(item.Key.ValueAsLatin1());
                        Serialize(item.Value, depth + 1, false);
                    }
                    Update("end");
                    break;
                case PdfStream stream:
                    Update("stream");
                    Serialize(stream.Dictionary, depth + 1, false);
                    // The stream data is hashed in its encoded form, so re-encoding the same
                    // content changes the fingerprint.
                    Update(stream.EncodedData.Length.ToString(CultureInfo.InvariantCulture));
                    Append(stream.EncodedData.Span);
                    break;
                case PdfArray array:
                    Update("array");
                    foreach (PdfObject item in array) Serialize(item, depth + 1, false);
                    Update("end");
                    break;
                case PdfName name:
                    Update("name"); Update(name.ValueAsLatin1());
                    break;
                case PdfString text:
                    Update("string"); Update(text.Bytes.Length.ToString(CultureInfo.InvariantCulture)); Append(text.Bytes.Span);
                    break;
                case PdfInteger integer:
                    Update("integer" + integer.Value.ToString(CultureInfo.InvariantCulture));
                    break;
                case PdfReal real:
                    // The "R" format gives a round-trippable text form, so two distinct doubles
                    // never hash alike.
                    Update("real" + real.Value.ToString("R", CultureInfo.InvariantCulture));
                    break;
                case PdfBoolean boolean:
                    Update(boolean.Value ? "true" : "false");
                    break;
                case PdfNull:
                    Update("null");
                    break;
                default:
                    throw new NotSupportedException("Unsupported appearance value.");
            }
        }

        void Append(ReadOnlySpan<byte> data)
        {
            // An overflow raises OverflowException, which is also among the Unsupported types.
            bytes = checked(bytes + data.Length);
            if (bytes > 33_554_432) throw new NotSupportedException("Overlay appearance graph exceeds the byte limit.");
            hash.AppendData(data);
        }

        void Update(string value)
        {
            byte[] encoded = Encoding.UTF8.GetBytes(value);
            Append(Encoding.ASCII.GetBytes(encoded.Length.ToString(CultureInfo.InvariantCulture) + ":"));
            Append(encoded);
        }
    }

    /// <summary>
    /// Follows a reference chain through up to 32 distinct objects. A repeated reference means a
    /// cycle and throws InvalidOperationException.
    /// </summary>
    static PdfObject Resolve(PdfDocument document, PdfObject value)
    {
        var seen = new HashSet<(int ObjectNumber, int Generation)>();
        while (value is PdfIndirectReference reference)
        {
            if (seen.Count >= 32 || !seen.Add((reference.ObjectNumber, reference.Generation)))
                throw new InvalidOperationException("Invalid overlay reference chain.");
            value = document.Resolve(reference);
        }
        return value;
    }
    static PdfName Name(string value) => new(Encoding.ASCII.GetBytes(value));

    /// <summary>
    /// Per-annotation payload. Its property names form the JSON that TryRead parses, and
    /// Fingerprint ties it to one annotation's content.
    /// </summary>
    sealed record Envelope(string Kind, Guid HistoryId, int RenderWidth, int RenderHeight, int Rotation,
        double Left, double Bottom, double Width, double Height, double UserUnit, string Fingerprint, JsonElement Model);
    sealed record BatchItem(string Kind, Guid HistoryId, JsonElement Model);
    /// <summary>
    /// Page-level payload. Version is 2 when a source-PDF image is included, otherwise 1.
    /// </summary>
    sealed record BatchEnvelope(int Version, int RenderWidth, int RenderHeight, int Rotation,
        double Left, double Bottom, double Width, double Height, double UserUnit, BatchItem[] Items);
    /// <summary>
    /// Pairs a stored overlay with its decoded records, so TakeEditableTail can remove exactly that
    /// overlay.
    /// </summary>
    sealed record PageBatch(PdfEditablePageOverlay Overlay, IReadOnlyList<OverlayRecord> Records);
}
