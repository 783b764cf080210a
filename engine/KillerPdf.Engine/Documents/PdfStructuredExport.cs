using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Text.Json;

namespace KillerPdf.Engine.Documents;

public enum PdfStructuredExportFormat
{
    WordDocument,
    ExcelWorkbook,
    Csv,
    Json,
    PlainText,
}

/// <summary>Whether an Office export carries the text to edit or pictures of the pages.</summary>
public enum PdfOfficeExportMode
{
    Editable,
    PageImages,
}

/// <summary>
/// Writes a document's text as another format, beside the PDF, as a macro step. Settings:
/// "format" (a <see cref="PdfStructuredExportFormat"/> name), "mode" (a
/// <see cref="PdfOfficeExportMode"/> name, default Editable) and "range" ("all", or 1-based pages
/// and spans such as "1-3,5").
/// </summary>
public static class PdfStructuredExportMacro
{
    /// <exception cref="ArgumentException">The step names no format, or one that does not exist.</exception>
    public static PdfStructuredExportFormat ReadFormat(PdfMacroStep step)
        => Enum.Parse<PdfStructuredExportFormat>(step.Setting("format") ?? throw new ArgumentException("The export step names no format."), true);

    /// <summary>The file extension, with its dot.</summary>
    public static string Extension(PdfStructuredExportFormat format) => format switch
    {
        PdfStructuredExportFormat.WordDocument => ".docx",
        PdfStructuredExportFormat.ExcelWorkbook => ".xlsx",
        PdfStructuredExportFormat.Csv => ".csv",
        PdfStructuredExportFormat.Json => ".json",
        _ => ".txt",
    };

    /// <summary>Leaves the PDF as it is and hands back the export of its text.</summary>
    /// <exception cref="NotSupportedException">Page images were asked for; only the text is exported here.</exception>
    public static PdfMacroOperationResult Execute(PdfMacroStep step, ReadOnlyMemory<byte> source,
        IReadOnlyDictionary<string, string> values, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(step);
        var format = ReadFormat(step);
        if (Enum.Parse<PdfOfficeExportMode>(step.Setting("mode") ?? "Editable", true) == PdfOfficeExportMode.PageImages)
            throw new NotSupportedException("Office files of page images cannot be written here; export the editable text instead.");
        var text = ReadText(source);
        var pages = Range(step.Setting("range"), text.Count).Select(index => (Page: index + 1, Lines: text[index])).ToList();
        token.ThrowIfCancellationRequested();
        byte[] data = format switch
        {
            PdfStructuredExportFormat.WordDocument => Package(
                ("word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument",
                    "<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>" + string.Join("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>",
                        pages.Select(page => string.Concat(page.Lines.Select(line => $"<w:p><w:r><w:t xml:space=\"preserve\">{Xml(line)}</w:t></w:r></w:p>")))) + "</w:body></w:document>")),
            PdfStructuredExportFormat.ExcelWorkbook => Package(
                ("xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument",
                    "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"Text\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>"),
                ("xl/worksheets/sheet1.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.worksheet+xml", "http://schemas.openxmlformats.org/officeDocument/2006/relationships/worksheet",
                    "<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>" + string.Concat(
                        Rows(pages).Select((row, index) => $"<row r=\"{index + 1}\"><c r=\"A{index + 1}\" t=\"inlineStr\"><is><t>{row.Page}</t></is></c><c r=\"B{index + 1}\" t=\"inlineStr\"><is><t>{row.Line}</t></is></c><c r=\"C{index + 1}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{Xml(row.Text)}</t></is></c></row>")) +
                    "</sheetData></worksheet>")),
            PdfStructuredExportFormat.Csv => Encoding.UTF8.GetBytes(string.Concat(Rows(pages).Select(row => $"{row.Page},{row.Line},{Csv(row.Text)}\r\n"))),
            PdfStructuredExportFormat.Json => JsonSerializer.SerializeToUtf8Bytes(pages.Select(page => new { page = page.Page, lines = page.Lines }), new JsonSerializerOptions { WriteIndented = true }),
            _ => Encoding.UTF8.GetBytes(string.Join("\f", pages.Select(page => string.Join("\n", page.Lines)))),
        };
        return new(source) { Export = new(format, data) };
    }

    /// <summary>Each page's text lines, read with PDFium.</summary>
    private static List<string[]> ReadText(ReadOnlyMemory<byte> source)
        => PdfiumPages.Read(source, page => page.GetText().Split(["\r\n", "\n", "\r"], StringSplitOptions.None).Select(line => line.TrimEnd()).ToArray());

    /// <summary>A header row, then one row per line: page, line number, text.</summary>
    private static IEnumerable<(string Page, string Line, string Text)> Rows(List<(int Page, string[] Lines)> pages)
        => pages.SelectMany(page => page.Lines.Select((line, index) => (Text(page.Page), Text(index + 1), line)))
            .Prepend(("page", "line", "text"));

    /// <summary>"all" or empty is every page; otherwise 1-based pages and spans, in the order given.</summary>
    private static IEnumerable<int> Range(string? range, int count)
    {
        if (string.IsNullOrWhiteSpace(range) || range.Trim().Equals("all", StringComparison.OrdinalIgnoreCase)) return Enumerable.Range(0, count);
        return range.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).SelectMany(part =>
        {
            var ends = part.Split('-', StringSplitOptions.TrimEntries).Select(end => int.Parse(end, CultureInfo.InvariantCulture)).ToArray();
            int first = ends[0], last = ends[^1];
            if (ends.Length > 2 || first < 1 || last > count || last < first) throw new ArgumentOutOfRangeException(nameof(range), $"\"{part}\" is no page range of this document.");
            return Enumerable.Range(first - 1, last - first + 1);
        }).ToList();
    }

    /// <summary>A minimal OOXML package: the content types, the package relationship to the first
    /// part, and the workbook's relationship to its sheet when there is one.</summary>
    private static byte[] Package(params (string Name, string ContentType, string Relationship, string Xml)[] parts)
    {
        var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            void Add(string name, string xml)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + xml);
            }
            Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/>" +
                string.Concat(parts.Select(part => $"<Override PartName=\"/{part.Name}\" ContentType=\"{part.ContentType}\"/>")) + "</Types>");
            for (int index = 0; index < parts.Length; index++)
            {
                string folder = index == 0 ? "_rels/.rels" : Path.GetDirectoryName(parts[0].Name)!.Replace('\\', '/') + "/_rels/" + Path.GetFileName(parts[0].Name) + ".rels";
                string target = index == 0 ? parts[0].Name : parts[index].Name[(parts[0].Name.LastIndexOf('/') + 1)..];
                Add(folder, $"<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"{parts[index].Relationship}\" Target=\"{target}\"/></Relationships>");
                Add(parts[index].Name, parts[index].Xml);
            }
        }
        return output.ToArray();
    }

    /// <summary>A field quoted only when it holds a comma, a quote or a line break.</summary>
    private static string Csv(string text) => text.IndexOfAny([',', '"', '\r', '\n']) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";

    /// <summary>Escapes markup and drops the control characters XML cannot hold.</summary>
    private static string Xml(string text) => SecurityElement.Escape(new string([.. text.Where(c => c >= ' ' || c == '\t')]));

    private static string Text(int value) => value.ToString(CultureInfo.InvariantCulture);
}
