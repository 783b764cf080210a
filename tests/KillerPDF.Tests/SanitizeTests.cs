using System.Text;
using Docnet.Core;
using Docnet.Core.Models;
using KillerPDF.Services;
using KillerPdf.Engine.Documents;
using PdfSharp.Pdf.IO;
using static KillerPDF.Tests.CommentsAndFormsTests;

namespace KillerPDF.Tests;

public class SanitizeTests
{
    /// <summary>
    /// A one-field form whose page content ends in 6000 spaces, giving compression a long run to
    /// remove.
    /// </summary>
    private static readonly string[] Form =
    [
        "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R] /DA (/Helv 0 Tf 0 g) >> >>",
        "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
        "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 300] /Contents 5 0 R /Annots [4 0 R] >>",
        "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /Rect [20 250 220 280] /P 3 0 R >>",
        Stream("0 0 1 rg 20 20 40 40 re f " + new string(' ', 6000)),
    ];

    [Fact]
    public void EachFinishChoiceRemovesWhatItNamesAndLeavesTheRest()
    {
        // Each feature a sanitize choice can remove is present, so every case shows exactly what
        // its choice takes.
        byte[] source = Raw(
            "<< /Type /Catalog /Pages 2 0 R /Names << /EmbeddedFiles 9 0 R /JavaScript 10 0 R >> /AF [11 0 R] /AcroForm << /Fields [8 0 R] >>"
                + " /OCProperties << /OCGs [12 0 R 13 0 R] /D << /OFF [13 0 R] >> >> /OpenAction << /S /JavaScript /JS (1) >> /Outlines 14 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 300] /Contents 4 0 R /Resources << /Font << /F1 16 0 R >> /Properties << /on 12 0 R /off 13 0 R >> >>"
                + " /Annots [5 0 R 6 0 R 7 0 R 8 0 R 17 0 R] /AA << /O << /S /JavaScript /JS (2) >> >> >>",
            Stream("/OC /on BDC BT /F1 12 Tf 20 250 Td (Shown) Tj ET EMC /OC /off BDC BT /F1 12 Tf 20 200 Td (Hidden) Tj ET EMC"),
            "<< /Type /Annot /Subtype /Text /Rect [0 0 20 20] /Contents (note) /Popup 6 0 R >>",
            "<< /Type /Annot /Subtype /Popup /Rect [20 0 100 50] /Parent 5 0 R >>",
            "<< /Type /Annot /Subtype /FileAttachment /Rect [0 30 20 50] /FS 11 0 R >>",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (f) /Rect [100 100 200 120] >>",
            "<< /Names [(a.txt) 11 0 R] >>",
            "<< /Names [(init) << /S /JavaScript /JS (3) >>] >>",
            "<< /Type /Filespec /F (a.txt) /EF << /F 15 0 R >> >>",
            "<< /Type /OCG /Name (On) >>",
            "<< /Type /OCG /Name (Off) >>",
            "<< /Type /Outlines /First 18 0 R /Last 18 0 R /Count 1 >>",
            Stream("attached", "/Type /EmbeddedFile"),
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            "<< /Type /Annot /Subtype /Link /Rect [0 60 20 80] /A << /S /URI /URI (https://example.com/) >> >>",
            "<< /Title (One) /Parent 14 0 R /Dest [3 0 R /Fit] >>");
        // All seven choices off; each case turns on one.
        var none = new PdfEngineIntegration.SanitizeChoices(false, false, false, false, false, false, false);
        (PdfEngineIntegration.SanitizeChoices, string[])[] cases =
        [
            // A file attachment annotation is markup too, so it goes with the comments.
            (none with { RemoveComments = true }, ["Text", "Popup", "FileAttachment"]),
            (none with { RemoveAttachments = true }, ["FileAttachment", "EmbeddedFiles", "AF"]),
            (none with { FlattenForms = true }, ["Widget", "AcroForm"]),
            // The layer off by default goes with what it draws; the one on stays as plain content.
            (none with { RemoveLayers = true }, ["OCProperties", "Hidden", "BDC"]),
            (none with { RemoveJavaScript = true }, ["JavaScript", "OpenAction", "PageScript"]),
            (none with { RemoveLinks = true }, ["Link"]),
            (none with { RemoveBookmarks = true }, ["Outlines"]),
        ];
        var all = Inventory(source);
        // Five annotation subtypes plus eleven catalog, page and content markers make 16.
        Assert.Equal(16, all.Count);
        string path = Path.Combine(Path.GetTempPath(), $"sanitize-{Guid.NewGuid():N}.pdf");
        try
        {
            foreach (var (choices, named) in cases)
            {
                // The file is rewritten from the source each time, so the cases do not build on
                // one another.
                File.WriteAllBytes(path, source);
                PdfEngineIntegration.ApplySanitize(path, choices);
                // Everything not named must survive. For example, removing links leaves the note
                // and its popup.
                Assert.Equal(all.Except(named).Order(), Inventory(File.ReadAllBytes(path)).Order());
            }
        }
        finally
        {
            File.Delete(path);
        }

        static HashSet<string> Inventory(byte[] pdf)
        {
            var sharp = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
            var catalog = sharp.Internals.Catalog;
            var names = catalog.Elements.GetDictionary("/Names");
            var page = sharp.Pages[0];
            var annotations = page.Elements.GetArray("/Annots");
            // UnfilteredValue gives the decoded content, so the check holds whether or not the
            // stream was recompressed.
            string content = Encoding.Latin1.GetString(page.Elements.GetDictionary("/Contents")!.Stream.UnfilteredValue);
            var found = Enumerable.Range(0, annotations?.Elements.Count ?? 0)
                .Select(index => annotations!.Elements.GetDictionary(index)!.Elements.GetName("/Subtype")[1..]).ToHashSet();
            foreach (var (key, present) in new[]
            {
                ("EmbeddedFiles", names?.Elements.ContainsKey("/EmbeddedFiles") == true), ("JavaScript", names?.Elements.ContainsKey("/JavaScript") == true),
                ("AF", catalog.Elements.ContainsKey("/AF")), ("AcroForm", catalog.Elements.ContainsKey("/AcroForm")),
                ("OCProperties", catalog.Elements.ContainsKey("/OCProperties")), ("OpenAction", catalog.Elements.ContainsKey("/OpenAction")),
                ("Outlines", catalog.Elements.ContainsKey("/Outlines")), ("PageScript", page.Elements.ContainsKey("/AA")),
                ("Shown", content.Contains("(Shown)")), ("Hidden", content.Contains("(Hidden)")), ("BDC", content.Contains("BDC")),
            })
                if (present) found.Add(key);
            return found;
        }
    }

    [Fact]
    public void FlatteningKeepsAFilledFieldsTextOnThePageAndLeavesNoField()
    {
        string path = Path.Combine(Path.GetTempPath(), $"flatten-{Guid.NewGuid():N}.pdf");
        try
        {
            File.WriteAllBytes(path, Raw(Form));
            PdfEngineIntegration.ApplyFormValues(path, new(new() { ["name"] = "Ada Lovelace" }, new(), new(), new(), new(), new(), null));
            // Before flattening, the value lives in the field, which page text does not include.
            Assert.DoesNotContain("Ada", PageText(File.ReadAllBytes(path)));
            PdfEngineIntegration.ApplySanitize(path, new(false, false, true, false, false, false, false));
            byte[] flat = File.ReadAllBytes(path);
            Assert.Contains("Ada Lovelace", PageText(flat));
            // Flattening leaves neither exported field data nor widgets on the page.
            Assert.Empty(PdfFormDataExporter.Export(PdfDocument.Open(flat)).Fields);
            Assert.Empty(PdfFormWidgetReader.ReadPage(PdfDocument.Open(flat), 0));
        }
        finally
        {
            File.Delete(path);
        }

        static string PageText(byte[] pdf)
        {
            // DocLib.Instance is one shared PDFium instance, and PDFium is not thread-safe, so
            // each use holds its lock and parallel tests take turns.
            lock (DocLib.Instance)
            {
                using var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1.0));
                using var page = reader.GetPageReader(0);
                return page.GetText();
            }
        }
    }

    [Fact]
    public void MacroCompressesAndFlattensFormsThroughTheDispatcher()
    {
        byte[] source = Raw(Form);
        var settings = new Dictionary<string, string> { ["downsample"] = "true", ["dpi"] = "72", ["quality"] = "60" };
        var output = new PdfMacroDispatcher([]).Run(new PdfMacro("m",
            [new(PdfMacroOperation.FlattenForms), new(PdfMacroOperation.Compress, settings)]), source, "in.pdf");
        Assert.True(output.Succeeded, output.Error);
        // The blank run of the page's content deflates away.
        Assert.True(output.Data.Length < source.Length / 2);
        // The flatten step still holds after compression.
        Assert.Empty(PdfFormDataExporter.Export(PdfDocument.Open(output.Data.ToArray())).Fields);
    }
}
