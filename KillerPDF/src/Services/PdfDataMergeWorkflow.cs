using System.Text;
using System.Text.Json;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

/// <summary>
/// Plans a data merge (which record columns fill which targets, and the file each record
/// becomes) and runs a plan into files.
/// </summary>
internal static class PdfDataMergeWorkflow
{
    /// <summary>The column each record is given with its default output name, which the default
    /// template names.</summary>
    private const string OutputNameColumn = "__KillerPDFOutputFileName";

    /// <summary>
    /// Without a profile, each record column fills the form field of its name (any case). Records
    /// are numbered after <paramref name="outputName"/> ("name-1", "name-2", …) for the default
    /// output template.
    /// </summary>
    /// <exception cref="DataMergeNoColumnsException">No column feeds any mapping.</exception>
    /// <exception cref="InvalidOperationException">There are no records, or a mapping names a form
    /// field the PDF lacks.</exception>
    internal static PdfDataMergePlan CreatePlan(PdfDocument template, IReadOnlyList<IReadOnlyDictionary<string, string>> records,
        string outputName, PdfDataMergeProfile? profile = null)
    {
        if (records.Count == 0) throw new InvalidOperationException("The merge data holds no records.");
        string stem = Path.GetFileNameWithoutExtension(outputName);
        var columns = records.SelectMany(record => record.Keys).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var fields = PdfFormDataExporter.Export(template).Fields.Select(field => field.Name).ToList();
        profile ??= new(stem, [.. fields.Where(columns.Contains).Select(field =>
                new PdfDataMergeFieldMapping(columns.First(column => string.Equals(column, field, StringComparison.OrdinalIgnoreCase)), field))],
            "{{" + OutputNameColumn + "}}", default, [], null, null);
        if (profile.Mappings.FirstOrDefault(mapping => mapping.TargetKind == PdfDataMergeTargetKind.ExistingField && !fields.Contains(mapping.TargetField)) is { } absent)
            throw new InvalidOperationException($"The PDF has no form field named \"{absent.TargetField}\".");
        int matched = profile.Mappings.Count(mapping => columns.Contains(mapping.SourceField))
            + profile.ImageMappings.Count(mapping => columns.Contains(mapping.SourceField));
        if (matched == 0) throw new DataMergeNoColumnsException();
        List<IReadOnlyDictionary<string, string>> named = [.. records.Select((record, index) =>
            new Dictionary<string, string>(record) { [OutputNameColumn] = $"{stem}-{index + 1}" })];
        return new(profile, named, profile.OutputFileNames(named), matched);
    }

    /// <summary>
    /// The records of a data file: a JSON array of objects, each member a column, or CSV whose first
    /// row names the columns (fields quoted with '"' may hold commas, quotes doubled and line
    /// breaks; blank rows are passed over).
    /// </summary>
    /// <exception cref="JsonException">A .json file that is no array of objects.</exception>
    internal static IReadOnlyList<IReadOnlyDictionary<string, string>> ReadRecords(string path)
    {
        string text = File.ReadAllText(path);
        if (Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase))
            return [.. (JsonSerializer.Deserialize<List<Dictionary<string, JsonElement>>>(text) ?? []).Select(record => record.ToDictionary(pair => pair.Key,
                pair => pair.Value.ValueKind switch { JsonValueKind.String => pair.Value.GetString()!, JsonValueKind.Null => "", _ => pair.Value.GetRawText() }))];
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        bool quoted = false;
        for (int i = 0; i <= text.Length; i++)
        {
            char c = i < text.Length ? text[i] : '\n';
            if (quoted)
            {
                if (c != '"') cell.Append(c);
                else if (i + 1 < text.Length && text[i + 1] == '"') cell.Append(text[++i]);
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c is not (',' or '\r' or '\n')) cell.Append(c);
            else
            {
                row.Add(cell.ToString());
                cell.Clear();
                if (c == ',') continue;
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                rows.Add(row);
                row = [];
            }
        }
        var records = new List<IReadOnlyDictionary<string, string>>();
        foreach (var values in rows.Skip(1).Where(values => values.Any(value => value.Length > 0)))
        {
            var record = new Dictionary<string, string>();
            for (int column = 0; column < rows[0].Count; column++) record[rows[0][column]] = column < values.Count ? values[column] : "";
            records.Add(record);
        }
        return records;
    }

    /// <summary>Writes each record's file to its path (a file already there is replaced) and
    /// reports what became of each record.</summary>
    internal static PdfDataMergeBatchReport Run(PdfDataMergeMacroPlan plan, PdfDocument template, PdfDataMergeOutputMode outputMode,
        CancellationToken cancellationToken = default)
        => PdfDataMerge.Run(template, plan.Merge.Profile, plan.Merge.Records, outputMode,
            (index, _, data) => AtomicFileOutput.Write(plan.OutputPaths[index], data, cancellationToken), cancellationToken);
}
