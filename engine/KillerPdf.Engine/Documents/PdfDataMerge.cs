using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using SharpArray = PdfSharp.Pdf.PdfArray;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;
using SharpDocument = PdfSharp.Pdf.PdfDocument;
using SharpImage = PdfSharp.Pdf.Advanced.PdfImage;

namespace KillerPdf.Engine.Documents;

/// <summary>How a mapped value is read and written. The editor lists them in this order.</summary>
public enum PdfDataMergeValueKind
{
    Text,
    Number,
    Date,
}

/// <summary>Where a mapped value goes: a form field of that name, or each <c>{{name}}</c> text on the pages.</summary>
public enum PdfDataMergeTargetKind
{
    ExistingField,
    Placeholder,
}

/// <summary>Whether the merged files keep their form fields or have them drawn into the pages.</summary>
public enum PdfDataMergeOutputMode
{
    Fields,
    Flatten,
}

/// <summary>What a record that has no value (and no default) for a mapping gets.</summary>
public enum PdfMissingMergeValueBehavior
{
    LeaveEmpty,
    SkipRecord,
    FailRecord,
}

/// <summary>
/// One value of a record for one target. Optional: a default for a record without the value, a
/// format (a .NET number or date format; for text a composite format such as "Dear {0}"), the
/// culture it is read (numbers without digit grouping; the invariant culture is tried next) and
/// written in (invariant when none), and a condition: the mapping applies
/// only to records whose <see cref="IncludeWhenField"/> holds <see cref="IncludeWhenValue"/>.
/// </summary>
public sealed record PdfDataMergeFieldMapping
{
    public PdfDataMergeFieldMapping(string sourceField, string targetField, string? defaultValue = null,
        PdfDataMergeTargetKind targetKind = PdfDataMergeTargetKind.ExistingField)
    {
        SourceField = sourceField;
        TargetField = targetField;
        DefaultValue = defaultValue;
        TargetKind = targetKind;
    }

    public string SourceField { get; init; }

    /// <summary>The field's full name, or the placeholder's name (with or without its braces).</summary>
    public string TargetField { get; init; }

    public PdfDataMergeTargetKind TargetKind { get; init; }

    public PdfDataMergeValueKind ValueKind { get; init; }

    public string? DefaultValue { get; init; }

    public string? Format { get; init; }

    public string? CultureName { get; init; }

    public string? IncludeWhenField { get; init; }

    public string? IncludeWhenValue { get; init; }
}

/// <summary>A picture file, named by a record's value, placed on a page: the box in points from
/// the page's lower-left corner.</summary>
public sealed record PdfDataMergeImageMapping(string SourceField, int PageIndex, double X, double Y, double Width, double Height)
{
    public string? DefaultValue { get; init; }

    public string? IncludeWhenField { get; init; }

    public string? IncludeWhenValue { get; init; }
}

/// <summary>
/// A saved merge: the mappings, how output files are named (<c>{{column}}</c> takes a record's
/// value) and which records take part (those whose <see cref="IncludeWhenField"/> holds
/// <see cref="IncludeWhenValue"/>, or all).
/// </summary>
public sealed record PdfDataMergeProfile(
    string Name,
    IReadOnlyList<PdfDataMergeFieldMapping> Mappings,
    string OutputFileNameTemplate,
    PdfMissingMergeValueBehavior MissingValueBehavior,
    IReadOnlyList<PdfDataMergeImageMapping> ImageMappings,
    string? IncludeWhenField,
    string? IncludeWhenValue)
{
    /// <exception cref="JsonException">The text is no profile or lacks a part it needs.</exception>
    public static PdfDataMergeProfile FromJson(string json)
        => JsonSerializer.Deserialize<PdfDataMergeProfile>(json, MacroJson.Options) ?? throw new JsonException("The JSON holds no data-merge profile.");

    public string ToJson(bool indented) => JsonSerializer.Serialize(this, indented ? MacroJson.Indented : MacroJson.Options);

    /// <summary>
    /// Each record's output file name: the template with its <c>{{column}}</c> values, without the
    /// letters a Windows file name cannot hold, ending in ".pdf". A name that comes out empty is
    /// the record's number; a name used before gets " (2)", " (3)", … so no file overwrites another.
    /// </summary>
    public IReadOnlyList<string> OutputFileNames(IReadOnlyList<IReadOnlyDictionary<string, string>> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var names = new List<string>();
        for (int index = 0; index < records.Count; index++)
        {
            string name = Regex.Replace(OutputFileNameTemplate, @"\{\{(.+?)\}\}", match => PdfDataMerge.Value(records[index], match.Groups[1].Value.Trim()) ?? "");
            name = new string([.. name.Where(c => c >= ' ' && !"<>:\"/\\|?*".Contains(c))]).Trim().TrimEnd('.');
            if (name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
            if (name.Length == 0) name = (index + 1).ToString(CultureInfo.InvariantCulture);
            string unique = name;
            for (int copy = 2; !used.Add(unique); copy++) unique = $"{name} ({copy})";
            names.Add(unique + ".pdf");
        }
        return names;
    }
}

/// <summary>What became of one record: written under <paramref name="OutputFileName"/>, skipped
/// (its condition or a missing value left it out), or failed with <paramref name="Error"/>.</summary>
public sealed record PdfDataMergeRecordResult(int RecordIndex, bool Succeeded, bool Skipped, string? OutputFileName, string? Error);

/// <summary>The outcome of a merge, a result a record.</summary>
public sealed record PdfDataMergeBatchReport(IReadOnlyList<PdfDataMergeRecordResult> Results)
{
    public int TotalRecords => Results.Count;

    public int SucceededRecords => Results.Count(result => result.Succeeded);

    public int SkippedRecords => Results.Count(result => result.Skipped);

    public int FailedRecords => Results.Count(result => !result.Succeeded && !result.Skipped);
}

/// <summary>
/// Fills a template once a record: form fields through <see cref="PdfFormFiller"/>; placeholder
/// text cut from the pages as redaction cuts it, with the value drawn in its place (Helvetica, at
/// the placeholder's size); pictures placed; fields drawn into the pages when flattening.
/// </summary>
public static class PdfDataMerge
{
    private const string FontName = "KPMerge";

    /// <summary>
    /// Merges each record and hands each file to <paramref name="write"/> with the record's index,
    /// its name (<see cref="PdfDataMergeProfile.OutputFileNames"/>) and its bytes. A record that
    /// fails (a value that does not read as its kind, a missing picture, a failed write) is
    /// reported and the run goes on; cancellation is thrown.
    /// </summary>
    public static PdfDataMergeBatchReport Run(PdfDocument template, PdfDataMergeProfile profile,
        IReadOnlyList<IReadOnlyDictionary<string, string>> records, PdfDataMergeOutputMode outputMode,
        Action<int, string, byte[]> write, CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(template);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(write);
        var names = profile.OutputFileNames(records);
        var placeholders = Locate(template, profile.Mappings.Where(mapping => mapping.TargetKind == PdfDataMergeTargetKind.Placeholder)
            .Select(mapping => Placeholder(mapping.TargetField)).Distinct().ToList());
        var results = new List<PdfDataMergeRecordResult>();
        for (int index = 0; index < records.Count; index++)
        {
            token.ThrowIfCancellationRequested();
            var record = records[index];
            try
            {
                var fields = new Dictionary<string, string>();
                var texts = new Dictionary<string, string>();
                var images = new List<(PdfDataMergeImageMapping Mapping, string Path)>();
                bool include = Includes(record, profile.IncludeWhenField, profile.IncludeWhenValue);
                foreach (var mapping in include ? profile.Mappings : [])
                {
                    string? value = Includes(record, mapping.IncludeWhenField, mapping.IncludeWhenValue)
                        ? Resolve(record, mapping.SourceField, mapping.DefaultValue, profile.MissingValueBehavior, ref include)
                        : null;
                    string text = string.IsNullOrEmpty(value) ? "" : Convert(value, mapping);
                    if (mapping.TargetKind == PdfDataMergeTargetKind.Placeholder) texts[Placeholder(mapping.TargetField)] = text;
                    else if (value is not null) fields[mapping.TargetField] = text;
                }
                foreach (var mapping in include ? profile.ImageMappings : [])
                    if (Includes(record, mapping.IncludeWhenField, mapping.IncludeWhenValue)
                        && Resolve(record, mapping.SourceField, mapping.DefaultValue, profile.MissingValueBehavior, ref include) is { Length: > 0 } path)
                        images.Add((mapping, path));
                if (!include)
                {
                    results.Add(new(index, false, true, null, null));
                    continue;
                }
                byte[] data = PdfFormFiller.Fill(template, fields, fields, new Dictionary<string, IReadOnlyList<string>>(),
                    fields.ToDictionary(pair => pair.Key, pair => IsOn(pair.Value)), fields, new Dictionary<string, double>());
                if (placeholders.Count > 0 || images.Count > 0 || outputMode == PdfDataMergeOutputMode.Flatten)
                    data = Finish(template, data, [.. placeholders.Select(found => (found.Page, found.Box, found.Size, texts[found.Text]))], images,
                        outputMode == PdfDataMergeOutputMode.Flatten);
                write(index, names[index], data);
                results.Add(new(index, true, false, names[index], null));
            }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                results.Add(new(index, false, false, names[index], error.Message));
            }
        }
        return new(results);
    }

    /// <summary>The record's value for a column, its name matched without regard to case; null when it has none.</summary>
    internal static string? Value(IReadOnlyDictionary<string, string> record, string column)
        => record.TryGetValue(column, out var value) ? value
            : record.FirstOrDefault(pair => string.Equals(pair.Key, column, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>Whether a record meets a condition: none, or the column holds the value (trimmed, any case).</summary>
    private static bool Includes(IReadOnlyDictionary<string, string> record, string? field, string? value)
        => string.IsNullOrEmpty(field) || string.Equals(Value(record, field)?.Trim() ?? "", value?.Trim() ?? "", StringComparison.OrdinalIgnoreCase);

    /// <summary>The record's value, or the default; when neither, what the missing-value behaviour
    /// says: empty, or null with <paramref name="include"/> cleared to skip the record, or a failure.</summary>
    private static string? Resolve(IReadOnlyDictionary<string, string> record, string column, string? fallback,
        PdfMissingMergeValueBehavior behavior, ref bool include)
    {
        string? value = Value(record, column) is { Length: > 0 } given ? given : fallback is { Length: > 0 } ? fallback : null;
        if (value is not null) return value;
        if (behavior == PdfMissingMergeValueBehavior.FailRecord) throw new InvalidDataException($"The record has no value for \"{column}\".");
        if (behavior == PdfMissingMergeValueBehavior.LeaveEmpty) return "";
        include = false;
        return null;
    }

    /// <summary>The value read and written as its mapping's kind, in its culture and format.</summary>
    /// <exception cref="FormatException">A number or date that does not read as one.</exception>
    private static string Convert(string value, PdfDataMergeFieldMapping mapping)
    {
        var culture = string.IsNullOrWhiteSpace(mapping.CultureName) ? CultureInfo.InvariantCulture : CultureInfo.GetCultureInfo(mapping.CultureName.Trim());
        string format = string.IsNullOrEmpty(mapping.Format) ? "" : mapping.Format;
        return mapping.ValueKind switch
        {
            PdfDataMergeValueKind.Number => decimal.TryParse(value, NumberStyles.Float, culture, out var number)
                || decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out number)
                ? number.ToString(format, culture) : throw new FormatException($"\"{value}\" in \"{mapping.SourceField}\" is not a number."),
            PdfDataMergeValueKind.Date => DateTime.TryParse(value, culture, DateTimeStyles.AllowWhiteSpaces, out var date)
                || DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out date)
                ? date.ToString(format.Length == 0 ? "d" : format, culture) : throw new FormatException($"\"{value}\" in \"{mapping.SourceField}\" is not a date."),
            _ => format.Length == 0 ? value : string.Format(culture, format, value),
        };
    }

    /// <summary>A value for a check box: on for yes, true, on, x, 1 or checked.</summary>
    private static bool IsOn(string value) => value.Trim().ToLowerInvariant() is "yes" or "true" or "on" or "x" or "1" or "checked";

    private static string Placeholder(string name) => name.StartsWith("{{", StringComparison.Ordinal) ? name : "{{" + name.Trim() + "}}";

    /// <summary>
    /// Where each placeholder shows on the template: its page, the box around its letters in
    /// absolute user space and their size. The words of a page are joined with one space, as
    /// search does, so a placeholder may hold a space.
    /// </summary>
    private static List<(string Text, int Page, PdfContentBounds Box, double Size)> Locate(PdfDocument template, List<string> placeholders)
    {
        var found = new List<(string, int, PdfContentBounds, double)>();
        if (placeholders.Count == 0) return found;
        var pages = PdfPageInformation.Read(template);
        for (int page = 0; page < pages.Count; page++)
        {
            var text = new StringBuilder();
            var letters = new List<(PdfContentBounds? Box, double Size)>();
            foreach (var word in PdfPageContent.Read(template, page).Words)
            {
                if (text.Length > 0) { text.Append(' '); letters.Add((null, 0)); }
                foreach (var letter in word.Letters)
                {
                    text.Append(letter.Value);
                    letters.AddRange(letter.Value.Select(_ => ((PdfContentBounds?)letter.BoundingBox, word.FontSize)));
                }
            }
            string all = text.ToString();
            foreach (var placeholder in placeholders)
                for (int at = all.IndexOf(placeholder, StringComparison.Ordinal); at >= 0; at = all.IndexOf(placeholder, at + placeholder.Length, StringComparison.Ordinal))
                {
                    var span = letters.GetRange(at, placeholder.Length).Where(letter => letter.Box is not null).ToList();
                    found.Add((placeholder, page, new PdfContentBounds(span.Min(letter => letter.Box!.Left) + pages[page].Left, span.Min(letter => letter.Box!.Bottom) + pages[page].Bottom,
                        span.Max(letter => letter.Box!.Right) + pages[page].Left, span.Max(letter => letter.Box!.Top) + pages[page].Bottom), span.Max(letter => letter.Size)));
                }
        }
        return found;
    }

    /// <summary>
    /// The filled file with its placeholders replaced, its pictures placed and, when
    /// <paramref name="flatten"/>, its widgets drawn into the pages and its form removed.
    /// </summary>
    private static byte[] Finish(PdfDocument template, byte[] filled, List<(int Page, PdfContentBounds Box, double Size, string Value)> placeholders,
        List<(PdfDataMergeImageMapping Mapping, string Path)> images, bool flatten)
    {
        var document = PdfDocument.Open(filled);
        if (template.Password is { } password) document.Authenticate(password);
        var sharp = document.OpenSharp(PdfDocumentOpenMode.Modify);
        var pages = PdfPageInformation.Read(document);
        var content = new Dictionary<int, (byte[] Base, StringBuilder Paint)>();
        (byte[] Base, StringBuilder Paint) Content(int index)
        {
            if (content.TryGetValue(index, out var known)) return known;
            var (data, _) = ContentStream.Decode(sharp.Pages[index]);
            return content[index] = ([.. "q\n"u8, .. data, .. "\nQ\n"u8], new StringBuilder());
        }

        foreach (var group in placeholders.GroupBy(found => found.Page))
        {
            var page = sharp.Pages[group.Key];
            var cut = ContentCutter.Cut(page, [.. group.Select(found => found.Box)]);
            if (cut.Unsafe is not null) throw new InvalidOperationException($"The placeholder on page {group.Key + 1} cannot be replaced: {cut.Unsafe}");
            var paint = new StringBuilder();
            // The braces reach about a fifth of the size below the baseline.
            foreach (var (_, box, size, value) in group.Where(found => found.Value.Length > 0))
                paint.Append("BT /").Append(FontName).Append(' ').Append(ContentStream.Number(size)).Append(" Tf 0 g ")
                    .Append(ContentStream.Number(box.Left)).Append(' ').Append(ContentStream.Number(box.Bottom + 0.2 * size)).Append(" Td ")
                    .Append(ContentStream.Hex(WinAnsi.GetBytes(value.ReplaceLineEndings(" ")))).Append(" Tj ET\n");
            content[group.Key] = ([.. "q\n"u8, .. cut.Content, .. cut.Closing], paint);
            PdfContentRedaction.FontResources(page).Elements["/" + FontName] = PdfContentRedaction.OverlayFont(sharp);
        }

        foreach (var (mapping, path) in images)
        {
            if (mapping.PageIndex < 0 || mapping.PageIndex >= pages.Count) throw new ArgumentOutOfRangeException(nameof(images), $"The document has no page {mapping.PageIndex + 1}.");
            var image = new SharpImage(sharp, XImage.FromFile(path));
            sharp.Internals.AddObject(image);
            string name = Add(sharp.Pages[mapping.PageIndex], "/XObject", "KPMergeImage", image.Reference!);
            Content(mapping.PageIndex).Paint.Append("q ").AppendJoin(' ', new[] { mapping.Width, 0, 0, mapping.Height, mapping.X + pages[mapping.PageIndex].Left, mapping.Y + pages[mapping.PageIndex].Bottom }
                .Select(ContentStream.Number)).Append(" cm /").Append(name).Append(" Do Q\n");
        }

        if (flatten) Flatten(sharp, index => Content(index).Paint);
        foreach (var (index, (data, paint)) in content)
            PdfContentRedaction.SetContent(sharp, sharp.Pages[index], [.. data, .. Encoding.Latin1.GetBytes(paint.ToString())]);
        return PdfContentRedaction.Save(sharp);
    }

    /// <summary>
    /// Draws the normal appearance of every widget that shows into its page, over the content,
    /// fitted to the widget's box as a viewer fits it, then removes the widgets and the form.
    /// </summary>
    private static void Flatten(SharpDocument sharp, Func<int, StringBuilder> paint)
    {
        for (int index = 0; index < sharp.PageCount; index++)
        {
            var page = sharp.Pages[index];
            if (ContentStream.Deref(page.Elements["/Annots"]) is not SharpArray annotations) continue;
            for (int at = 0; at < annotations.Elements.Count; at++)
            {
                if (ContentStream.Deref(annotations.Elements[at]) is not SharpDictionary widget || widget.Elements.GetName("/Subtype") != "/Widget") continue;
                annotations.Elements.RemoveAt(at--);
                // Hidden (2) and no-view (32) widgets do not show.
                if ((widget.Elements.GetInteger("/F") & 34) != 0 || PdfRedactionSearch.Rect(widget) is not { } rect) continue;
                var normal = ContentStream.Deref((ContentStream.Deref(widget.Elements["/AP"]) as SharpDictionary)?.Elements["/N"]) as SharpDictionary;
                if (normal is not null && normal.Stream is null)
                    normal = ContentStream.Deref(normal.Elements[widget.Elements.GetName("/AS")]) as SharpDictionary;
                if (normal?.Stream is null || normal.Reference is null || ContentCutter.Numbers(normal.Elements["/BBox"]) is not { Length: 4 } box) continue;
                var matrix = ContentCutter.Numbers(normal.Elements["/Matrix"]) is { Length: 6 } m
                    ? new ContentCutter.Matrix(m[0], m[1], m[2], m[3], m[4], m[5]) : ContentCutter.Matrix.Identity;
                var shown = ContentCutter.Box(matrix, box[0], box[1], box[2], box[3]);
                if (shown.Width <= 0 || shown.Height <= 0) continue;
                normal.Elements["/Type"] = new PdfName("/XObject");
                normal.Elements["/Subtype"] = new PdfName("/Form");
                double sx = rect.Width / shown.Width, sy = rect.Height / shown.Height;
                string name = Add(page, "/XObject", "KPFlat", normal.Reference);
                paint(index).Append("q ").AppendJoin(' ', new[] { sx, 0, 0, sy, rect.Left - shown.Left * sx, rect.Bottom - shown.Bottom * sy }
                    .Select(ContentStream.Number)).Append(" cm /").Append(name).Append(" Do Q\n");
            }
        }
        sharp.Internals.Catalog.Elements.Remove("/AcroForm");
    }

    /// <summary>Adds <paramref name="item"/> to the page's resources of that kind under a name not
    /// yet used there, and returns the name.</summary>
    private static string Add(PdfPage page, string kind, string stem, PdfItem item)
    {
        if (ContentStream.Deref(page.Elements["/Resources"]) is not SharpDictionary resources)
            page.Elements["/Resources"] = resources = new SharpDictionary(page.Owner);
        if (ContentStream.Deref(resources.Elements[kind]) is not SharpDictionary named)
            resources.Elements[kind] = named = new SharpDictionary(page.Owner);
        int number = 1;
        while (named.Elements.ContainsKey($"/{stem}{number}")) number++;
        named.Elements[$"/{stem}{number}"] = item;
        return stem + number;
    }

    private static readonly Encoding WinAnsi = CodePagesEncodingProvider.Instance.GetEncoding(1252, new EncoderReplacementFallback("?"), DecoderFallback.ReplacementFallback)!;
}
