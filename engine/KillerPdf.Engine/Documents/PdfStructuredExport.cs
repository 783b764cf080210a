using System.Globalization;
using System.IO.Compression;
using System.Security;
using System.Text;
using System.Text.Json;
using Docnet.Core.Readers;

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
/// <see cref="PdfOfficeExportMode"/> name, default Editable; Office formats only) and "range" ("all", or 1-based pages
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

    /// <summary>Leaves the PDF as it is and hands back the export of its text, or for an Office
    /// format in PageImages mode, of pictures of its pages (150 dpi PNG, one a page).</summary>
    public static PdfMacroOperationResult Execute(PdfMacroStep step, ReadOnlyMemory<byte> source,
        IReadOnlyDictionary<string, string> values, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(step);
        var format = ReadFormat(step);
        var text = Rendering.Pdfium.Pages(source, page => page.GetText().Split(["\r\n", "\n", "\r"], StringSplitOptions.None).Select(line => line.TrimEnd()).ToArray());
        var chosen = Range(step.Setting("range"), text.Count).ToList();
        var pages = chosen.Select(index => (Page: index + 1, Lines: text[index])).ToList();
        token.ThrowIfCancellationRequested();
        List<(byte[] Png, double Width, double Height)>? pictures = null;
        if (format is PdfStructuredExportFormat.WordDocument or PdfStructuredExportFormat.ExcelWorkbook
            && Enum.Parse<PdfOfficeExportMode>(step.Setting("mode") ?? "Editable", true) == PdfOfficeExportMode.PageImages)
        {
            var rendered = Rendering.Pdfium.Pages(source, page => chosen.Contains(page.PageIndex) ? Picture(page) : default, 150 / 72.0);
            pictures = [.. chosen.Select(index => rendered[index])];
        }
        byte[] data = format switch
        {
            PdfStructuredExportFormat.WordDocument => Word(pages, pictures),
            PdfStructuredExportFormat.ExcelWorkbook => Excel(pages, pictures),
            PdfStructuredExportFormat.Csv => Encoding.UTF8.GetBytes(string.Concat(Rows(pages).Select(row => $"{row.Page},{row.Line},{Csv(row.Text)}\r\n"))),
            PdfStructuredExportFormat.Json => JsonSerializer.SerializeToUtf8Bytes(pages.Select(page => new { page = page.Page, lines = page.Lines }), new JsonSerializerOptions { WriteIndented = true, Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping }),
            _ => Encoding.UTF8.GetBytes(string.Join("\f", pages.Select(page => string.Join("\n", page.Lines)))),
        };
        return new(source) { Export = new(format, data) };
    }

    /// <summary>A paragraph a line, a page break between pages; or one picture a page, fitted to
    /// the default page's text width and height.</summary>
    private static byte[] Word(List<(int Page, string[] Lines)> pages, List<(byte[] Png, double Width, double Height)>? pictures)
    {
        var body = pictures is null
            ? pages.Select(page => string.Concat(page.Lines.Select(line => $"<w:p><w:r><w:t xml:space=\"preserve\">{Xml(line)}</w:t></w:r></w:p>")))
            : pictures.Select((picture, index) =>
            {
                double scale = Math.Min(1, Math.Min(468 / picture.Width, 648 / picture.Height));
                return $"<w:p><w:r><w:drawing><wp:inline><wp:extent cx=\"{Emu(picture.Width * scale)}\" cy=\"{Emu(picture.Height * scale)}\"/><wp:docPr id=\"{index + 1}\" name=\"Page {index + 1}\"/>" +
                    Picture(index, picture.Width * scale, picture.Height * scale, "pic") + "</wp:inline></w:drawing></w:r></w:p>";
            });
        return Package("word/document.xml", "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml",
            $"<w:document xmlns:w=\"{Main}wordprocessingml/2006/main\" xmlns:wp=\"{Drawing}wordprocessingDrawing\" xmlns:r=\"{Relations}\"><w:body>" +
            string.Join("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>", body) + "</w:body></w:document>",
            [.. (pictures ?? []).Select((_, index) => (Image(index), Kind("image"), $"media/page{index + 1}.png"))], pictures, "word/");
    }

    /// <summary>One sheet: a header row, then a row a line (page, line, text); or the page pictures
    /// one under the other, anchored at every 40th row.</summary>
    private static byte[] Excel(List<(int Page, string[] Lines)> pages, List<(byte[] Png, double Width, double Height)>? pictures)
    {
        string sheet = $"<worksheet xmlns=\"{Main}spreadsheetml/2006/main\" xmlns:r=\"{Relations}\"><sheetData>" + (pictures is not null ? "" : string.Concat(
            Rows(pages).Select((row, index) => $"<row r=\"{index + 1}\">{Cell("A", index, row.Page)}{Cell("B", index, row.Line)}<c r=\"C{index + 1}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{Xml(row.Text)}</t></is></c></row>"))) +
            "</sheetData>" + (pictures is null ? "" : "<drawing r:id=\"rId1\"/>") + "</worksheet>";
        var parts = new List<(string Name, string Xml)> { ("xl/worksheets/sheet1.xml", sheet) };
        if (pictures is not null)
        {
            parts.Add(("xl/worksheets/_rels/sheet1.xml.rels", Rels([("rId1", Kind("drawing"), "../drawings/drawing1.xml")])));
            parts.Add(("xl/drawings/_rels/drawing1.xml.rels", Rels(pictures.Select((_, index) => (Image(index), Kind("image"), $"../media/page{index + 1}.png")))));
            parts.Add(("xl/drawings/drawing1.xml", $"<xdr:wsDr xmlns:xdr=\"{Drawing}spreadsheetDrawing\" xmlns:r=\"{Relations}\">" + string.Concat(pictures.Select((picture, index) =>
            {
                // 40 rows of the default 15 pt; the picture keeps one free.
                double scale = Math.Min(1, 585 / picture.Height);
                return $"<xdr:oneCellAnchor><xdr:from><xdr:col>0</xdr:col><xdr:colOff>0</xdr:colOff><xdr:row>{index * 40}</xdr:row><xdr:rowOff>0</xdr:rowOff></xdr:from><xdr:ext cx=\"{Emu(picture.Width * scale)}\" cy=\"{Emu(picture.Height * scale)}\"/>" +
                    Picture(index, picture.Width * scale, picture.Height * scale, "xdr") + "<xdr:clientData/></xdr:oneCellAnchor>";
            })) + "</xdr:wsDr>"));
        }
        return Workbook(pictures is null ? "Text" : "Pages", parts, pictures);
    }

    /// <summary>A workbook of one sheet, named <paramref name="name"/>: the first part is the
    /// sheet, the others what it draws.</summary>
    internal static byte[] Workbook(string name, List<(string Name, string Xml)> parts, List<(byte[] Png, double Width, double Height)>? pictures = null)
        => Package("xl/workbook.xml", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet.main+xml",
            $"<workbook xmlns=\"{Main}spreadsheetml/2006/main\" xmlns:r=\"{Relations}\"><sheets><sheet name=\"{name}\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>",
            [("rId1", Kind("worksheet"), "worksheets/sheet1.xml")], pictures, "xl/", parts);

    /// <summary>A page or line number, as a number below the header row.</summary>
    private static string Cell(string column, int row, string value)
        => row == 0 ? $"<c r=\"{column}1\" t=\"inlineStr\"><is><t>{value}</t></is></c>" : $"<c r=\"{column}{row + 1}\"><v>{value}</v></c>";

    /// <summary>
    /// A minimal OOXML package: content types, the package's relationship to its main part, the
    /// main part's relationships to the pictures (Word) and the other parts given.
    /// </summary>
    private static byte[] Package(string main, string contentType, string xml, (string Id, string Type, string Target)[] mainRelations,
        List<(byte[] Png, double Width, double Height)>? pictures, string media, List<(string Name, string Xml)>? parts = null)
    {
        var output = new MemoryStream();
        using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
        {
            void Add(string name, string text)
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false));
                writer.Write("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>" + text);
            }
            Add("[Content_Types].xml", "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
                $"<Default Extension=\"xml\" ContentType=\"application/xml\"/><Default Extension=\"png\" ContentType=\"image/png\"/><Override PartName=\"/{main}\" ContentType=\"{contentType}\"/>" +
                string.Concat((parts ?? []).Where(part => !part.Name.EndsWith(".rels")).Select(part => $"<Override PartName=\"/{part.Name}\" ContentType=\"application/vnd.openxmlformats-officedocument." +
                    (part.Name.Contains("/drawings/") ? "drawing+xml" : "spreadsheetml.worksheet+xml") + "\"/>")) + "</Types>");
            Add("_rels/.rels", Rels([("rId1", Kind("officeDocument"), main)]));
            Add(main, xml);
            if (mainRelations.Length > 0) Add(main[..(main.LastIndexOf('/') + 1)] + "_rels/" + main[(main.LastIndexOf('/') + 1)..] + ".rels", Rels(mainRelations));
            foreach (var (name, text) in parts ?? []) Add(name, text);
            for (int index = 0; index < (pictures?.Count ?? 0); index++)
                using (var stream = zip.CreateEntry($"{media}media/page{index + 1}.png", CompressionLevel.NoCompression).Open())
                    stream.Write(pictures![index].Png);
        }
        return output.ToArray();
    }

    /// <summary>A picture element that shows image relationship <paramref name="index"/> at the given size in points.</summary>
    private static string Picture(int index, double width, double height, string prefix)
        => (prefix == "pic" ? $"<a:graphic xmlns:a=\"{Drawing}main\"><a:graphicData uri=\"{Drawing}picture\">" : "") +
            $"<{prefix}:pic xmlns:pic=\"{Drawing}picture\" xmlns:a=\"{Drawing}main\"><{prefix}:nvPicPr><{prefix}:cNvPr id=\"0\" name=\"Page {index + 1}\"/><{prefix}:cNvPicPr/></{prefix}:nvPicPr>" +
            $"<{prefix}:blipFill><a:blip r:embed=\"{Image(index)}\"/><a:stretch><a:fillRect/></a:stretch></{prefix}:blipFill>" +
            $"<{prefix}:spPr><a:xfrm><a:off x=\"0\" y=\"0\"/><a:ext cx=\"{Emu(width)}\" cy=\"{Emu(height)}\"/></a:xfrm><a:prstGeom prst=\"rect\"><a:avLst/></a:prstGeom></{prefix}:spPr></{prefix}:pic>" +
            (prefix == "pic" ? "</a:graphicData></a:graphic>" : "");

    private static string Image(int index) => "rImg" + (index + 1);

    private static string Kind(string name) => Relations + "/" + name;

    private static string Rels(IEnumerable<(string Id, string Type, string Target)> relations)
        => "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            string.Concat(relations.Select(relation => $"<Relationship Id=\"{relation.Id}\" Type=\"{relation.Type}\" Target=\"{relation.Target}\"/>")) + "</Relationships>";

    private static string Emu(double points) => ((long)Math.Round(points * 12700)).ToString(CultureInfo.InvariantCulture);

    internal const string Main = "http://schemas.openxmlformats.org/";
    private const string Drawing = "http://schemas.openxmlformats.org/drawingml/2006/";
    internal const string Relations = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";

    /// <summary>The rendered page as PNG on white, with its size in points.</summary>
    private static (byte[] Png, double Width, double Height) Picture(IPageReader page)
    {
        int width = page.GetPageWidth(), height = page.GetPageHeight();
        byte[] bgra = page.GetImage(), rows = new byte[height * (width * 3 + 1)];
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                int from = (y * width + x) * 4, to = y * (width * 3 + 1) + 1 + x * 3, alpha = bgra[from + 3];
                for (int channel = 0; channel < 3; channel++)
                    rows[to + channel] = (byte)(bgra[from + 2 - channel] * alpha / 255 + 255 - alpha);
            }
        var png = new MemoryStream();
        png.Write([0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10]);
        var header = new byte[13];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, width);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; header[9] = 2;
        var compressed = new MemoryStream();
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Optimal, true)) zlib.Write(rows);
        foreach (var (type, data) in new[] { ("IHDR", header), ("IDAT", compressed.ToArray()), ("IEND", Array.Empty<byte>()) })
        {
            byte[] chunk = [.. Encoding.ASCII.GetBytes(type), .. data];
            var length = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
            png.Write(length);
            png.Write(chunk);
            uint crc = ~0u;
            foreach (byte value in chunk)
            {
                crc ^= value;
                for (int bit = 0; bit < 8; bit++) crc = (crc >> 1) ^ (0xEDB88320 & (0u - (crc & 1)));
            }
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(length, ~crc);
            png.Write(length);
        }
        return (png.ToArray(), width * 72 / 150.0, height * 72 / 150.0);
    }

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

    /// <summary>A field quoted only when it holds a comma, a quote or a line break.</summary>
    internal static string Csv(string text) => text.IndexOfAny([',', '"', '\r', '\n']) < 0 ? text : "\"" + text.Replace("\"", "\"\"") + "\"";

    /// <summary>Escapes markup and drops the control characters XML cannot hold.</summary>
    internal static string Xml(string text) => SecurityElement.Escape(new string([.. text.Where(c => c >= ' ' || c == '\t')]));

    private static string Text(int value) => value.ToString(CultureInfo.InvariantCulture);
}
