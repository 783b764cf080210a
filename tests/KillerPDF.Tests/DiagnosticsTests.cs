using System.Text;
using System.Text.Json;
using KillerPdf.Engine.Diagnostics;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Tests;

public class DiagnosticsTests
{
    /// <summary>
    /// Declares PDF/UA part 1 and a default title; without this packet identification fails.
    /// </summary>
    private const string Xmp = """
        <x:xmpmeta xmlns:x="adobe:ns:meta/"><rdf:RDF xmlns:rdf="http://www.w3.org/1999/02/22-rdf-syntax-ns#">
        <rdf:Description rdf:about="" xmlns:pdfuaid="http://www.aiim.org/pdfua/ns/id/" xmlns:dc="http://purl.org/dc/elements/1.1/" pdfuaid:part="1">
        <dc:title><rdf:Alt><rdf:li xml:lang="x-default">Square</rdf:li></rdf:Alt></dc:title></rdf:Description></rdf:RDF></x:xmpmeta>
        """;

    /// <summary>One page with a blue square: untagged, or a tagged figure with alternate text in a
    /// file that meets the PDF/UA conditions the validator checks.</summary>
    internal static byte[] Square(bool tagged, string? language = "en-US")
        => Pdf("<< /Type /Catalog /Pages 2 0 R" + (language is null ? "" : $" /Lang ({language})") + (tagged
                ? " /StructTreeRoot 5 0 R /MarkInfo << /Marked true >> /ViewerPreferences << /DisplayDocTitle true >> /Metadata 7 0 R >>" : " >>"),
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Contents 4 0 R >>",
            Stream(tagged ? "/Figure <</MCID 0>> BDC 0 0 1 rg 10 10 100 100 re f EMC" : "0 0 1 rg 10 10 100 100 re f"),
            "<< /Type /StructTreeRoot /K 6 0 R >>",
            "<< /Type /StructElem /S /Figure /P 5 0 R /Pg 3 0 R /K 0 /Alt (A blue square) >>",
            Stream(Xmp));

    /// <summary>A file of these object bodies, numbered from 1; object 1 is the catalog.</summary>
    private static byte[] Pdf(params string[] objects)
    {
        var text = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            // Offsets count chars and match bytes only because Latin1 writes one byte per char.
            offsets.Add(text.Length);
            text.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = text.Length;
        // Entry 0 is the free-list head, so the table has one more entry than there are objects.
        text.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (int offset in offsets) text.Append($"{offset:D10} 00000 n \n");
        // The root is always object 1; a file whose catalog sits elsewhere must rewrite the
        // trailer, as the Bates test does.
        text.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(text.ToString());
    }

    /// <summary>
    /// /Length counts chars, which equals bytes only while the data keeps to chars below U+0100.
    /// </summary>
    private static string Stream(string data) => $"<< /Length {data.Length} >>\nstream\n{data}\nendstream";

    [Fact]
    public void PdfUaFailsAnUntaggedFileByConditionAndPassesOneThatMeetsThem()
    {
        var failed = PdfUaValidator.Validate(PdfDocument.Open(Square(tagged: false, language: null)));
        Assert.Equal(PdfUaVerdict.Failed, failed.Verdict);
        Assert.Equal("PDF/UA-1", failed.Standard);
        var conditions = failed.Failures.Select(failure => failure.Condition).ToHashSet();
        // Every listed condition must fail; other failures may appear too.
        Assert.Superset(new HashSet<string> { "5-Identification", "7.1-MarkInfo", "7.1-StructTreeRoot", "7.1-TaggedContent", "7.2-Language" }, conditions);
        using (var json = JsonDocument.Parse(failed.ToJson()))
            Assert.Equal("failed", json.RootElement.GetProperty("verdict").GetString());
        Assert.Contains("7.2-Language", failed.ToText());

        var passed = PdfUaValidator.Validate(PdfDocument.Open(Square(tagged: true)));
        Assert.Empty(passed.Failures);
        Assert.Equal(PdfUaVerdict.PassedMachineChecks, passed.Verdict);
    }

    [Fact]
    public void BatesNumbersKeepTheFilesOwnXmpMetadata()
    {
        // The packet's stream, written before the catalog, holds /Metadata references as text after its end.
        string named = string.Concat(Enumerable.Range(1, 20).Select(number => $"\n/Metadata {number} 0 R"));
        // Here the catalog is object 4, so the trailer's root is rewritten from 1 to 4.
        byte[] file = Encoding.Latin1.GetBytes(Encoding.Latin1.GetString(Pdf("<< /Type /Pages /Kids [2 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 1 0 R /MediaBox [0 0 200 200] >>", Stream(Xmp + named), "<< /Type /Catalog /Pages 1 0 R /Metadata 3 0 R >>"))
            .Replace("/Root 1 0 R", "/Root 4 0 R"));
        var bates = PdfPageFurnitureMacro.BatesBatchStep(new PdfBatesMacroOptions { AllowCollisions = true });
        var numbered = new PdfMacroDispatcher([]).Run(new PdfMacro("bates", [bates]), file, "a.pdf");
        var report = PdfUaValidator.Validate(PdfDocument.Open(numbered.Data.ToArray()));
        // Unchecked conditions count too, so the packet's identification and title must still be
        // readable after numbering.
        var conditions = report.Failures.Select(failure => failure.Condition).Concat(report.Unchecked);
        Assert.DoesNotContain("5-Identification", conditions);
        Assert.DoesNotContain("7.1-Title", conditions);
    }

    [Fact]
    public void DividedSpreadsCarryTheSourcesXmpMetadata()
    {
        // Splitting each page in two must carry the packet over, leaving identification neither
        // failed nor unchecked.
        var report = PdfUaValidator.Validate(PdfDocument.Open(PdfSpreadDivision.Divide(Square(tagged: true), PdfSpreadDivisionDirection.LeftRight)));
        Assert.DoesNotContain("5-Identification", report.Failures.Select(failure => failure.Condition).Concat(report.Unchecked));
    }

    [Fact]
    public void LanguageRepairClearsTheMissingLanguageFinding()
    {
        var document = PdfDocument.Open(Square(tagged: true, language: null));
        var report = PdfAccessibilityReport.Inspect(document);
        // A tagged file without /Lang has exactly this one finding.
        var missing = Assert.Single(report.Findings);
        Assert.Equal(PdfAccessibilityFindingCode.MissingDocumentLanguage, missing.Code);
        Assert.False(report.PassesImplementedChecks);
        // A string that is not a language tag is refused at preview.
        Assert.Throws<ArgumentException>(() => PdfAccessibilityRepair.PreviewDocumentLanguage(document, "not a tag"));
        // The id 9999 matches no figure here, and that request is reported as unsupported.
        Assert.Throws<NotSupportedException>(() => PdfAccessibilityRepair.PreviewFigureAlternateDescription(document, 9999, "x"));

        // A repair is previewed first, and the preview is what gets applied.
        var repaired = PdfAccessibilityRepair.ApplyDocumentLanguage(document, PdfAccessibilityRepair.PreviewDocumentLanguage(document, "en-GB"));
        var again = PdfAccessibilityReport.Inspect(PdfDocument.Open(repaired.Document.ToArray()));
        Assert.Empty(again.Findings);
        Assert.True(again.PassesImplementedChecks);
    }

    [Fact]
    public void ComparisonNamesTheChangesOfTheOnePageThatDiffers()
    {
        static byte[] Pages(bool changed)
            => Pdf("<< /Type /Catalog /Pages 2 0 R >>", "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 400] /Contents 5 0 R /Resources << /Font << /F1 7 0 R >> >> >>",
                $"<< /Type /Page /Parent 2 0 R /MediaBox [0 0 {(changed ? 400 : 300)} 400] /Contents 6 0 R /Resources << /Font << /F1 7 0 R >> >> >>",
                Stream("BT /F1 12 Tf 20 300 Td (Hello world) Tj ET"),
                Stream($"BT /F1 12 Tf 20 300 Td ({(changed ? "Hello there world" : "Hello world")}) Tj ET"),
                "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");

        var comparison = PdfStructuralComparison.Compare(PdfDocument.Open(Pages(false)), PdfDocument.Open(Pages(true)));
        Assert.True(comparison.HasChanges);
        // Only page 1 differs: its width goes from 300 to 400 and its word count from 2 to 3. The
        // unchanged first page reports nothing.
        Assert.Equal([new PdfStructuralChange(1, PdfStructuralChangeKind.Width, 300, 400), new PdfStructuralChange(1, PdfStructuralChangeKind.Text, 2, 3)],
            comparison.Changes);
        Assert.False(PdfStructuralComparison.Compare(PdfDocument.Open(Pages(true)), PdfDocument.Open(Pages(true))).HasChanges);
    }

    [Fact]
    public void AttachmentPreflightReportsAProgramHiddenInTheFile()
    {
        // The attachment is flagged twice, by its .exe name and by content starting "MZ", the DOS
        // executable signature. Length 4 counts its four Latin1 chars.
        byte[] pdf = Pdf("<< /Type /Catalog /Pages 2 0 R /Names << /EmbeddedFiles << /Names [(setup.exe) 4 0 R] >> >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>", "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>",
            "<< /Type /Filespec /F (setup.exe) /EF << /F 5 0 R >> >>", "<< /Type /EmbeddedFile /Length 4 >>\nstream\nMZ\u0090\u0000\nendstream");

        var report = PdfPreflightReport.Run(PdfDocument.Open(pdf), PdfPreflightProfile.Attachments);
        Assert.False(report.Passed);
        Assert.True(report.Complete);
        Assert.Equal(["Attachment.ExecutableFileName", "Attachment.ExecutableContent"], report.Findings.Select(finding => finding.Code));
        Assert.All(report.Findings, finding => Assert.Equal(["setup.exe"], finding.Arguments));
        // A file with no attachments passes.
        Assert.True(PdfPreflightReport.Run(PdfDocument.Open(Square(tagged: true)), PdfPreflightProfile.Attachments).Passed);
    }

    [Fact]
    public void NavigationAuditFindsBrokenAndUnsafeLinksAndRemovesEachKindAlone()
    {
        // The /OpenAction destination is valid and yields no finding. The named destination has no
        // /Dests or name tree to resolve against.
        byte[] pdf = Pdf("<< /Type /Catalog /Pages 2 0 R /OpenAction [3 0 R /Fit] >>", "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Annots [4 0 R 5 0 R] >>",
            "<< /Type /Annot /Subtype /Link /Rect [0 0 10 10] /Dest (Missing) >>",
            "<< /Type /Annot /Subtype /Link /Rect [20 0 30 10] /A << /S /URI /URI (javascript:alert(1)) >> >>");
        var findings = PdfNavigationAudit.Audit(PdfDocument.Open(pdf));
        // Findings carry page index 0 and the link's object number, 4 or 5.
        Assert.Equal([new PdfNavigationFinding("Link", "UnresolvedNamedDestination", PdfNavigationRepairKind.ChooseDestination, 0, 4, "Missing"),
            new PdfNavigationFinding("Link", "UnsafeUri", PdfNavigationRepairKind.RemoveDestination, 0, 5, "javascript:alert(1)")], findings);

        // Each removal handles only its own kind, so the unresolved link survives the first pass
        // and goes in the second.
        var safe = PdfDocument.Open(PdfNavigationAudit.RemoveUnsafe(PdfDocument.Open(pdf)));
        Assert.Equal(["UnresolvedNamedDestination"], PdfNavigationAudit.Audit(safe).Select(finding => finding.Code));
        Assert.Empty(PdfNavigationAudit.Audit(PdfDocument.Open(PdfNavigationAudit.RemoveUnresolved(safe))));
    }
}
