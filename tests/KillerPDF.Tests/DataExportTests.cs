using System.IO.Compression;
using System.Text.Json;
using System.Xml.Linq;
using KillerPDF.Services;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfDocument = KillerPdf.Engine.Documents.PdfDocument;
using SharpArray = PdfSharp.Pdf.PdfArray;
using SharpDictionary = PdfSharp.Pdf.PdfDictionary;

namespace KillerPDF.Tests;

public class DataExportTests
{
    /// <summary>
    /// The font comes from a fixed system path, so these tests need DejaVu Sans installed there.
    /// </summary>
    private static readonly TrueTypeFont Font = TrueTypeFont.Load(File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"));

    private static string Words(byte[] pdf) => string.Join(" ", PdfPageContent.Read(PdfDocument.Open(pdf), 0).Words.Select(word => word.Text));

    [Fact]
    public void AMergeProfileRoundTripsAndEachRecordBecomesAFileWithItsValues()
    {
        // A page reading "City: {{city}}" and a text field "name" below it.
        var builder = new PdfDocumentBuilder();
        builder.AddPage(300, 200, new PdfContentStreamBuilder().BeginText().SetFont(Font, 12)
            .SetTextMatrix(1, 0, 0, 1, 20, 150).ShowUnicodeText("City: {{city}}").EndText());
        var sharp = PdfReader.Open(new MemoryStream(builder.Build()), PdfDocumentOpenMode.Modify);
        // The dictionary is both field and widget, so it goes into the page's /Annots and the
        // form's /Fields alike.
        var widget = new SharpDictionary(sharp);
        foreach (var (key, value) in new (string, PdfItem)[] { ("/Type", new PdfName("/Annot")), ("/Subtype", new PdfName("/Widget")),
            ("/FT", new PdfName("/Tx")), ("/T", new PdfString("name")), ("/Rect", new SharpArray(sharp, new PdfInteger(20), new PdfInteger(60), new PdfInteger(220), new PdfInteger(90))) })
            widget.Elements[key] = value;
        sharp.Internals.AddObject(widget);
        sharp.Pages[0].Elements["/Annots"] = new SharpArray(sharp, widget.Reference!);
        var form = new SharpDictionary(sharp);
        form.Elements["/Fields"] = new SharpArray(sharp, widget.Reference!);
        form.Elements["/DA"] = new PdfString("/Helv 12 Tf 0 g");
        sharp.Internals.Catalog.Elements["/AcroForm"] = form;
        var saved = new MemoryStream();
        sharp.Save(saved);
        var template = PdfDocument.Open(saved.ToArray());

        // The records come from a data file as the program reads it: CSV with a header row, quoted
        // fields and a blank row, or JSON objects.
        string data = Path.GetTempFileName();
        // Rows end in CRLF and the last in LF alone. The blank row yields no record, and a doubled
        // quote inside quotes reads as one.
        File.WriteAllText(data, "Name,City\r\nAda,Oslo\r\n\r\n\"Bo\",\"Ro\"\"me\"\n");
        var records = PdfDataMergeWorkflow.ReadRecords(data);
        // The compound assignment leaves data naming the .json path, which is read as JSON and
        // later deleted.
        File.Move(data, data += ".json");
        File.WriteAllText(data, """[{"Name": "Ada", "City": "Oslo"}, {"Name": "Bo", "City": "Ro\"me"}]""");
        // Both files must yield the same two records.
        Assert.Equal(records, PdfDataMergeWorkflow.ReadRecords(data));
        File.Delete(data);
        // Without a profile the column "Name" fills the field "name", and files are numbered after the output name.
        var plan = PdfDataMergeWorkflow.CreatePlan(template, records, "letter.pdf");
        Assert.Equal(["letter-1.pdf", "letter-2.pdf"], plan.OutputFileNames);
        // The added mapping sends column City into the {{city}} text on the page rather than into
        // a field.
        var profile = plan.Profile with
        {
            Mappings = [.. plan.Profile.Mappings, new("City", "city", null, targetKind: PdfDataMergeTargetKind.Placeholder)],
            OutputFileNameTemplate = "{{Name}} letter",
        };
        string json = profile.ToJson(true);
        // Serializing the parsed profile again must give the same JSON text.
        Assert.Equal(json, PdfDataMergeProfile.FromJson(json).ToJson(true));

        var folder = Directory.CreateTempSubdirectory("kpdf-merge").FullName;
        try
        {
            plan = PdfDataMergeWorkflow.CreatePlan(template, records, "letter.pdf", PdfDataMergeProfile.FromJson(json));
            var report = PdfDataMergeWorkflow.Run(new(plan, [.. plan.OutputFileNames.Select(name => Path.Combine(folder, name))]),
                template, PdfDataMergeOutputMode.Fields);
            Assert.Equal((2, 2), (report.TotalRecords, report.SucceededRecords));
            foreach (var (name, city) in new[] { ("Ada", "Oslo"), ("Bo", "Ro\"me") })
            {
                // Each file is named from the template "{{Name}} letter" plus .pdf.
                byte[] merged = File.ReadAllBytes(Path.Combine(folder, name + " letter.pdf"));
                Assert.Equal(name, Assert.Single(PdfFormDataExporter.Export(PdfDocument.Open(merged)).Fields).Value);
                // The placeholder and its braces are replaced by the value, quote included.
                Assert.Equal("City: " + city, Words(merged));
            }
        }
        finally { Directory.Delete(folder, true); }
        IReadOnlyDictionary<string, string>[] unmatched = [new Dictionary<string, string> { ["x"] = "1" }];
        // When no column matches any field, no plan is made.
        Assert.Throws<DataMergeNoColumnsException>(() => PdfDataMergeWorkflow.CreatePlan(template, unmatched, "letter.pdf"));
    }

    [Fact]
    public void ATableExportsAsCsvAndAsAWorkbookThatReopens()
    {
        var content = new PdfContentStreamBuilder().BeginText().SetFont(Font, 11);
        string[][] rows = [["Item", "Price"], ["Tea, green", "4.50"]];
        for (int row = 0; row < rows.Length; row++)
            for (int column = 0; column < 2; column++)
                content.SetTextMatrix(1, 0, 0, 1, 72 + 200 * column, 700 - 20 * row).ShowUnicodeText(rows[row][column]);
        var builder = new PdfDocumentBuilder();
        builder.AddPage(612, 792, content.EndText());
        var table = PdfTableExtractor.Extract(PdfDocument.Open(builder.Build()), 0, new PdfContentBounds(60, 650, 400, 720)).Table!;

        // Rows end in CRLF and a cell holding a comma is quoted.
        Assert.Equal("Item,Price\r\n\"Tea, green\",4.50\r\n", System.Text.Encoding.UTF8.GetString(PdfTableExport.Write(table, PdfTableExportFormat.Csv)));
        byte[] xlsx = PdfTableExport.Write(table.WithCellText(1, 1, "5 < 6"), PdfTableExportFormat.Xlsx);
        // Every part is well-formed XML, and the package leads from its root to the sheet.
        using var zip = new ZipArchive(new MemoryStream(xlsx));
        // XDocument.Load throws on any part that is not well-formed XML.
        var parts = zip.Entries.ToDictionary(entry => entry.FullName, entry => XDocument.Load(entry.Open()).ToString(SaveOptions.DisableFormatting));
        Assert.Contains("Target=\"xl/workbook.xml\"", parts["_rels/.rels"]);
        Assert.Contains("Target=\"worksheets/sheet1.xml\"", parts["xl/_rels/workbook.xml.rels"]);
        Assert.Contains("PartName=\"/xl/worksheets/sheet1.xml\"", parts["[Content_Types].xml"]);
        Assert.Contains("<c r=\"A2\" t=\"inlineStr\"><is><t xml:space=\"preserve\">Tea, green</t></is></c>", parts["xl/worksheets/sheet1.xml"]);
        // Cells are inline strings, and "<" is escaped in the sheet XML.
        Assert.Contains("<c r=\"B2\" t=\"inlineStr\"><is><t xml:space=\"preserve\">5 &lt; 6</t></is></c>", parts["xl/worksheets/sheet1.xml"]);
    }

    [Fact]
    public void AMeasurementReportWritesCsvAndJson()
    {
        PdfMeasurementResult[] results = [new(0, "Distance", "1,5 m", "1 cm = 1 m"), new(2, "Area", null, "-")];
        // Page indexes print one-based, a null label and the scale "-" both print empty, and a
        // label with a comma is quoted.
        Assert.Equal("page,kind,label,scale\r\n1,Distance,\"1,5 m\",1 cm = 1 m\r\n3,Area,,\r\n", PdfMeasurementReport.ToCsv(results));
        var json = JsonDocument.Parse(PdfMeasurementReport.ToJson(results)).RootElement;
        Assert.Equal((2, 3, "Area"), (json.GetArrayLength(), json[1].GetProperty("page").GetInt32(), json[1].GetProperty("kind").GetString()));
        // In JSON the "-" scale becomes null, not an empty string.
        Assert.Equal(JsonValueKind.Null, json[1].GetProperty("scale").ValueKind);
        Assert.Equal("1 cm = 1 m", json[0].GetProperty("scale").GetString());
    }
}
