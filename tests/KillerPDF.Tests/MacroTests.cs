using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Docnet.Core;
using Docnet.Core.Models;
using KillerPDF.Services;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Editing;
using KillerPdf.Engine.Fonts;
using PdfSharp.Pdf.IO;

namespace KillerPDF.Tests;

public class MacroTests
{
    /// <summary>
    /// The test depends on DejaVu Sans at this fixed path, and the class fails to load without it.
    /// </summary>
    private static readonly TrueTypeFont Font = TrueTypeFont.Load(File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"));
    /// <summary>
    /// Two columns and one row on 842×595 pt sheets. Every imposed sheet is checked against this
    /// size.
    /// </summary>
    private static readonly PdfImpositionPreset TwoUp = new("Desktop", 2, 1, 842, 595, 18, 12, false, true);

    /// <summary>Pages 200×300 pt, each with its label ("P1", "P2", …) near the top left.</summary>
    private static byte[] Labelled(int pages, double width = 200, double height = 300)
    {
        var builder = new PdfDocumentBuilder();
        for (int page = 1; page <= pages; page++)
            builder.AddPage(width, height, new PdfContentStreamBuilder().BeginText().SetFont(Font, 20)
                .SetTextMatrix(1, 0, 0, 1, 20, height - 40).ShowUnicodeText("P" + page).EndText());
        return builder.Build();
    }

    /// <summary>Each page's labels, top to bottom and left to right, joined by spaces; pages joined by "|".</summary>
    private static string Labels(byte[] pdf)
    {
        // Docnet's one instance is shared by tests running in parallel, so every use of it is
        // serialized.
        lock (DocLib.Instance)
        {
            // A scale of 1 keeps character boxes in the page's own points, which the 50-unit bands
            // and the x 20..50 label rely on.
            using var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1.0));
            var pages = new List<string>();
            for (int index = 0; index < reader.GetPageCount(); index++)
            {
                using var page = reader.GetPageReader(index);
                var labels = new List<(Character Start, StringBuilder Text)>();
                // Text beyond the page's edges is still listed, squeezed to nothing at the edge; only what shows counts.
                foreach (var c in page.GetCharacters().Where(c => char.IsLetterOrDigit(c.Char) && c.Box.Right > c.Box.Left && c.Box.Bottom > c.Box.Top))
                    if (c.Char == 'P' || labels.Count == 0) labels.Add((c, new StringBuilder().Append(c.Char)));
                    else labels[^1].Text.Append(c.Char);
                // Tops are grouped into bands of 50, so labels on one row sort left to right even
                // when their tops differ slightly. Tops of 40 and 45 are both band 0.
                pages.Add(string.Join(" ", labels.OrderBy(l => l.Start.Box.Top / 50).ThenBy(l => l.Start.Box.Left).Select(l => l.Text)));
            }
            return string.Join("|", pages);
        }
    }

    /// <summary>
    /// A failed step throws here, so each layout case only has to check where the pages landed.
    /// </summary>
    private static PdfMacroOperationResult Run(PdfMacroStep step, byte[] source)
        => new PdfMacroDispatcher([]).Run(new PdfMacro("m", [step]), source, "in.pdf") is { Succeeded: true } output
            ? new(output.Data) : throw new Xunit.Sdk.XunitException("The step failed.");

    /// <summary>
    /// Five pages in each case. Two-up gives three sheets, and the last holds P5 alone.
    /// </summary>
    public static TheoryData<PdfMacroStep, string> Layouts => new()
    {
        { PdfImpositionMacro.NUpStep(TwoUp), "P1 P2|P3 P4|P5" },
        // Eight pages in one signature (three blank): outer sheet front 8|1, back 2|7, inner 6|3, 4|5.
        { PdfImpositionMacro.BookletStep(TwoUp, 0), "P1|P2|P3|P4 P5" },
        { PdfImpositionMacro.BookletStep(TwoUp, 4), "P4 P1|P2 P3|P5|" },
        { PdfImpositionMacro.StepAndRepeatStep(TwoUp, 1, 3), "P2 P2|P2" },
        { PdfImpositionMacro.CutStackStep(TwoUp), "P1 P4|P2 P5|P3" },
        { PdfImpositionMacro.ManualSequenceStep(TwoUp, [2, null, 0]), "P3|P1" },
    };

    [Theory]
    [MemberData(nameof(Layouts))]
    public void ImpositionPlacesPagesOnSheetsInLayoutOrder(PdfMacroStep step, string expected)
    {
        var sheets = Run(step, Labelled(5)).Data.ToArray();
        Assert.Equal(expected, Labels(sheets));
        // Every sheet keeps the preset's size, whatever the layout does with the pages.
        Assert.All(PdfReader.Open(new MemoryStream(sheets), PdfDocumentOpenMode.Import).Pages.Cast<PdfSharp.Pdf.PdfPage>(),
            sheet => Assert.Equal((842, 595), ((int)sheet.Width.Point, (int)sheet.Height.Point)));
    }

    [Fact]
    public void PosterTilesOnePageAndLayoutRulesAreEnforced()
    {
        var poster = TwoUp with { Columns = 2, Rows = 2, RotateToFit = false };
        // Only page index 0 is tiled, into four sheets.
        var sheets = Run(PdfImpositionMacro.PosterStep(poster, 0, 20), Labelled(2)).Data.ToArray();
        // The label sits near the page's top left, so it lands on the top-left tile alone.
        Assert.Equal("P1|||", Labels(sheets));

        var dispatcher = new PdfMacroDispatcher([]);
        // Each step breaks a layout rule for this two-page source. The failure comes back as an
        // unsuccessful result rather than an exception.
        foreach (var step in new[]
        {
            PdfImpositionMacro.PosterStep(poster, 0, 900),
            PdfImpositionMacro.BookletStep(TwoUp, 6),
            PdfImpositionMacro.ManualSequenceStep(TwoUp, [7]),
            PdfImpositionMacro.StepAndRepeatStep(TwoUp, 0, 0),
            PdfImpositionMacro.NUpStep(TwoUp with { Margin = 500 }),
        })
            Assert.False(dispatcher.Run(new PdfMacro("m", [step]), Labelled(2), "in.pdf").Succeeded);
    }

    [Fact]
    public void NUpKeepsTheMarksOfItsPages()
    {
        // A mark low on page 1, written as the program writes the user's marks before a layout.
        var editor = new PdfIncrementalAnnotationEditor(PdfDocument.Open(Labelled(2)));
        editor.AddAnnotation(0, "Stamp", new PdfContentStreamBuilder().BeginText().SetFont(Font, 20)
            .SetTextMatrix(1, 0, 0, 1, 20, 30).ShowUnicodeText("P7").EndText(), 15, 20, 80, 60, 0);
        // The stamp's text shows on the sheet, so the layout keeps the page's annotation
        // appearance. It sorts last because it sits lowest.
        Assert.Equal("P1 P2 P7", Labels(Run(PdfImpositionMacro.NUpStep(TwoUp), editor.Build()).Data.ToArray()));
    }

    [Fact]
    public void BatesNumbersRunFromTheStartWithTheDigitCountAcrossFiles()
    {
        // Numbers run on across files. a.pdf takes 0998 and 0999, and b.pdf takes 1000, which
        // still fills the four digits.
        var options = new PdfBatesMacroOptions { StartNumber = 998, DigitCount = 4, Prefix = "ABC", Suffix = "-X" };
        var report = new PdfMacroDispatcher([]).Run(new PdfMacro("bates", [PdfPageFurnitureMacro.BatesBatchStep(options)]),
            [(Labelled(2), "a.pdf"), (Labelled(1), "b.pdf")]);

        Assert.Equal(2, report.SucceededCount);
        // The page label comes before the number in the extracted text, so the last word starting
        // with ABC is the number.
        Assert.Equal(["ABC0998-X", "ABC0999-X", "ABC1000-X"], report.Results.SelectMany(result => Texts(result.Outputs![0].Data.ToArray()))
            .Select(text => text.Split(' ', '\n', '\r').Last(word => word.StartsWith("ABC"))));

        // A number that would cover the page's text fails the file unless collisions are allowed.
        var top = PdfPageFurnitureMacro.BatesBatchStep(options with { Edge = PdfPageFurnitureEdge.Top, Alignment = PdfPageFurnitureAlignment.Left, VerticalMargin = 25 });
        // At the top left with a 25 pt margin, the number falls on the page's label.
        var failed = new PdfMacroDispatcher([]).Run(new PdfMacro("bates", [top]), Labelled(1), "a.pdf");
        Assert.Equal((false, PdfMacroOperation.DocumentNumberOverlay), (failed.Succeeded, failed.FailedOperation));
    }

    [Fact]
    public void MacroRoundTripsThroughJsonInEitherGenerationOfNames()
    {
        var macro = new PdfMacro("Print", [PdfImpositionMacro.BookletStep(TwoUp with { SourceBox = PdfImpositionSourceBox.Trim }, 8),
            new(PdfMacroOperation.ResizePages, new Dictionary<string, string> { ["width"] = "612" })]);
        string json = macro.ToJson(true);
        // ResizePages is written under the name "ResizePage".
        Assert.Contains("\"ResizePage\"", json);
        var read = PdfMacro.FromJson(json);
        // Writing again what was read gives identical JSON.
        Assert.Equal(json, read.ToJson(true));
        // The preset travels as nested JSON inside the step's "preset" setting.
        Assert.Equal(PdfImpositionSourceBox.Trim, PdfImpositionPreset.FromJson(read.Steps[0].Settings!["preset"]).SourceBox);

        // Older operation names are read as their current operations.
        var older = PdfMacro.FromJson("""{"name":"Old","steps":[{"operation":"RenameFile"},{"operation":"Watermark"},{"operation":"OcrIfNeeded"}]}""");
        Assert.Equal([PdfMacroOperation.BatesRename, PdfMacroOperation.ApplyWatermark, PdfMacroOperation.Ocr], older.Steps.Select(step => step.Operation));
        Assert.Throws<JsonException>(() => PdfMacro.FromJson("""{"name":"Bad","steps":[{"operation":"Juggle"}]}"""));
        // A macro without a name is rejected like an unknown operation.
        Assert.Throws<JsonException>(() => PdfMacro.FromJson("""{"steps":[]}"""));
    }

    [Fact]
    public void DispatcherRunsStepsInOrderAndReportsTheFailingStep()
    {
        var log = new StringBuilder();
        PdfMacroOperationResult Note(string mark, ReadOnlyMemory<byte> bytes) { log.Append(mark); return new(bytes); }
        var dispatcher = new PdfMacroDispatcher([
            new(PdfMacroOperation.Compress, (_, bytes, _, _) => Note("c", bytes)),
            new(PdfMacroOperation.Ocr, (_, bytes, _, _) => Note("o", bytes)),
            new(PdfMacroOperation.Watermark, (_, _, _, _) => throw new InvalidOperationException("no ink")),
        ]);
        var export = new PdfMacroStep(PdfMacroOperation.ExportStructuredData, new Dictionary<string, string> { ["format"] = "Csv" });
        var rename = new PdfMacroStep(PdfMacroOperation.RenameFile, new Dictionary<string, string> { ["pattern"] = "{name}-{number}", ["digits"] = "3" });
        // OcrIfNeeded runs the Ocr handler. Export and rename need no handler, so the log shows
        // only compress, OCR, compress.
        var output = dispatcher.Run(new PdfMacro("m", [new(PdfMacroOperation.Compress), new(PdfMacroOperation.OcrIfNeeded), export, rename, new(PdfMacroOperation.Compress)]),
            Labelled(2), "scan.pdf");

        Assert.Equal("coc", log.ToString());
        // The "{number}" in the pattern is padded to the three digits asked for.
        Assert.Equal("scan-001.pdf", output.OutputFileName);
        // The program names the export after the PDF it came with.
        var files = PdfMacroExportFiles.Expand(output);
        Assert.Equal(["scan-001.pdf", "scan-001.csv"], files.Select(file => file.OutputFileName));
        // The CSV has a header row and CRLF line ends.
        Assert.StartsWith("page,line,text\r\n1,1,P1\r\n", Encoding.UTF8.GetString(files[1].Data.Span));

        var failed = dispatcher.Run(new PdfMacro("m", [new(PdfMacroOperation.Compress), new(PdfMacroOperation.ApplyWatermark), new(PdfMacroOperation.Ocr)]), Labelled(1), "a.pdf");
        // The step index counts from zero. The handler's exception message becomes the error.
        Assert.Equal((false, PdfMacroOperation.ApplyWatermark, 1, "no ink"), (failed.Succeeded, failed.FailedOperation, failed.FailedStepIndex, failed.Error));
        // The failing step stops the run, so the Ocr step after it never logs.
        Assert.Equal("coc" + "c", log.ToString());
        // An operation with neither a handler nor a built-in runner fails the run.
        Assert.False(dispatcher.Run(new PdfMacro("m", [new(PdfMacroOperation.Preflight)]), Labelled(1), "a.pdf").Succeeded);

        var canceled = dispatcher.Run(new PdfMacro("m", [new(PdfMacroOperation.Compress)]), [(Labelled(1), "a.pdf"), (Labelled(1), "b.pdf")], token: new CancellationToken(true));
        // With the token already canceled, the first file counts as canceled and the second is
        // never started.
        Assert.Equal((0, 1, 1), (canceled.SucceededCount, canceled.CanceledCount, canceled.UnprocessedCount));
    }

    [Fact]
    public void StoredMacroListsByNameAndRunsOnAFileUnderItsPlannedNames()
    {
        // The store keeps its files under the tests' own settings folder (see UpdateServiceTests).
        var store = new PdfMacroStore();
        PdfMacroStep Export(string format) => new(PdfMacroOperation.ExportStructuredData, new Dictionary<string, string> { ["format"] = format });
        // The name holds characters a file name cannot, yet the macro still saves and lists under
        // it.
        store.Save(new PdfMacro("Text: export/all?", [new(PdfMacroOperation.Compress), Export("Csv"), Export("PlainText")]));
        store.Save(new PdfMacro("alpha", [new(PdfMacroOperation.Compress)]));
        // An unreadable file in the folder is skipped by LoadAll rather than failing it.
        File.WriteAllText(Path.Combine(AppDataPaths.MacrosDirectory, "damaged.json"), "{");
        store.Remove("alpha");
        var macro = Assert.Single(store.LoadAll());
        Assert.Equal("Text: export/all?", macro.Name);

        string source = Path.Combine(Path.GetTempPath(), "scan.pdf");
        var planned = PdfMacroExportFiles.Plan(macro, [source]);
        // Each export is named after the source, followed by "-export-" and its position among the
        // exports.
        Assert.Equal([source, Path.ChangeExtension(source, null) + "-export-1.csv", Path.ChangeExtension(source, null) + "-export-2.txt"], planned);
        var files = PdfMacroExportFiles.Expand(new PdfMacroDispatcher([]).Run(macro, Labelled(1), "scan.pdf"));
        Assert.Equal(planned.Select(Path.GetFileName), files.Select(file => file.OutputFileName));
        Assert.StartsWith("P1", Encoding.UTF8.GetString(files[2].Data.Span));
        // A planned name may not replace a source.
        Assert.Throws<ArgumentException>(() => PdfMacroExportFiles.Plan(macro, [source], [planned[1]]));
    }

    [Fact]
    public void WordExportHoldsThePageTextAndSpreadsDivideIntoHalves()
    {
        var step = new PdfMacroStep(PdfMacroOperation.ExportDocuments, new Dictionary<string, string> { ["format"] = "WordDocument", ["range"] = "2" });
        // Range "2" exports page 2 only.
        var export = PdfStructuredExportMacro.Execute(step, Labelled(2), new Dictionary<string, string>(), default).Export!;
        using (var zip = new ZipArchive(new MemoryStream(export.Data.ToArray())))
        using (var body = new StreamReader(zip.GetEntry("word/document.xml")!.Open()))
            Assert.Contains(">P2</w:t>", body.ReadToEnd());
        // Page pictures instead of text: one PNG a chosen page.
        var pictures = PdfStructuredExportMacro.Execute(step with { Settings = new Dictionary<string, string>(step.Settings!) { ["mode"] = "PageImages", ["range"] = "1-2" } },
            Labelled(2), new Dictionary<string, string>(), default).Export!;
        using (var zip = new ZipArchive(new MemoryStream(pictures.Data.ToArray())))
            Assert.Equal(["word/media/page1.png", "word/media/page2.png"], zip.Entries.Select(entry => entry.FullName).Where(name => name.EndsWith(".png")));

        var spread = Labelled(1, 400, 300);
        // A quarter of the 400 pt width is 100 pt, which leaves 300 pt.
        var halves = PdfSpreadDivision.Divide(spread, PdfSpreadDivisionDirection.LeftRight, 0.25);
        var pages = PdfReader.Open(new MemoryStream(halves), PdfDocumentOpenMode.Import).Pages.Cast<PdfSharp.Pdf.PdfPage>().ToList();
        Assert.Equal([(100, 300), (300, 300)], pages.Select(page => ((int)page.Width.Point, (int)page.Height.Point)));
        // The label at x 20..50 is on the left part only.
        Assert.Equal("P1|", Labels(halves));
    }

    private static IEnumerable<string> Texts(byte[] pdf)
    {
        lock (DocLib.Instance)
        {
            using var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1.0));
            // The texts are gathered before the reader is disposed and the lock released.
            return [.. Enumerable.Range(0, reader.GetPageCount()).Select(index => { using var page = reader.GetPageReader(index); return page.GetText(); })];
        }
    }
}
