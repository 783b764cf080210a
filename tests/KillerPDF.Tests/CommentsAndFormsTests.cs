using System.Text;
using Docnet.Core;
using Docnet.Core.Models;
using KillerPdf.Engine;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPDF.Services;

namespace KillerPDF.Tests;

public class CommentsAndFormsTests
{
    /// <summary>A PDF of the given objects, numbered from 1; object 1 must be the catalog.</summary>
    internal static byte[] Raw(params string[] objects)
    {
        var file = new StringBuilder("%PDF-1.7\n");
        var offsets = new List<int>();
        for (int i = 0; i < objects.Length; i++)
        {
            // Offsets count chars. They equal byte offsets only because Latin1 writes each char as
            // one byte, so object bodies must keep to chars below U+0100.
            offsets.Add(file.Length);
            file.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        int xref = file.Length;
        // Entry 0 heads the free list, so the table has one more entry than there are objects, and
        // object n sits at entry n.
        file.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        // Each entry is ten offset digits, five generation digits and a flag, the fixed 20-byte
        // form the cross-reference table requires.
        foreach (int offset in offsets) file.Append($"{offset:D10} 00000 n \n");
        // The trailer always names object 1 as the root, which is why the first body must be the
        // catalog.
        file.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(file.ToString());
    }

    /// <summary>
    /// The length counts chars, so content must also stay one byte per char; the newlines around
    /// the data fall outside it.
    /// </summary>
    internal static string Stream(string content, string entries = "") => $"<< {entries} /Length {content.Length} >>\nstream\n{content}\nendstream";

    [Fact]
    public void CommentsReadAsThreadsAndEditsRepliesAndRemovalsWriteBack()
    {
        // The first note's /Rect has its x edges reversed and reads back ordered. The crop box
        // does not shift the bounds, and the link and the widget are annotations but not comments.
        byte[] pdf = Raw(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R 4 0 R] /Count 2 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 400] /CropBox [20 30 300 400] /Annots [5 0 R 6 0 R 7 0 R 8 0 R 9 0 R] >>",
            // The second page's /Annots holds a number where an annotation belongs.
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 400] /Annots [12] >>",
            "<< /Type /Annot /Subtype /Text /Rect [120 320 100 340] /NM (a) /T (Ann) /Contents (Hello) /Popup 7 0 R >>",
            "<< /Type /Annot /Subtype /Text /Rect [100 320 120 340] /NM (b) /IRT 5 0 R /Contents (Reply) >>",
            "<< /Type /Annot /Subtype /Popup /Rect [150 300 250 360] /Parent 5 0 R >>",
            "<< /Type /Annot /Subtype /Link /Rect [10 10 50 20] >>",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (f) /Rect [60 10 90 20] >>");
        var document = PdfDocument.Open(pdf);
        var unreadable = new List<int>();
        var comments = PdfCommentReader.Read(document, true, unreadable);
        Assert.Equal(["Text", "Text", "Popup"], comments.Select(c => c.Subtype));
        Assert.Equal([1], unreadable);
        // Without tolerance, the bad entry on the second page fails the whole read instead of
        // being listed.
        Assert.Throws<InvalidDataException>(() => PdfCommentReader.Read(document, false, []));
        // Counts are the raw /Annots lengths, so the link, the widget and the unreadable entry
        // each count.
        Assert.Equal([5, 1], PdfCommentReader.ReadPageAnnotationCounts(document));
        var note = comments[0];
        Assert.Equal((0, 5, "Ann", "Hello"), (note.AnnotationIndex, note.ObjectNumber!.Value, note.Author, note.Contents));
        Assert.Equal(new PdfContentBounds(100, 320, 120, 340), note.Bounds);
        var threads = PdfCommentThread.Group(comments);
        // The reply nests under "a"; the popup carries no /NM and stands as a thread of its own.
        Assert.Equal(["a", null], threads.Select(t => t.Comment.Name));
        Assert.Equal("b", Assert.Single(threads[0].Replies).Comment.Name);

        // Edits come first, then added replies as page, text, name, parent name and position, then
        // removals; the last argument becomes the added reply's author.
        byte[] edited = PdfCommentWriter.Apply(document,
            [(note, "Edited Ω")], [(0, "Answer", "c", "a", note.Bounds!.Left, note.Bounds.Top)], [comments[1]], "Me");
        var reread = PdfDocument.Open(edited);
        comments = PdfCommentReader.Read(reread, true, []);
        // Ω lies outside Latin1 yet reads back unchanged; the removed reply is gone and the popup
        // still has no contents.
        Assert.Equal(["Edited Ω", null, "Answer"], comments.Select(c => c.Contents));
        // From the point (100, 340) the added reply's box reaches 20 right and 20 down, to (120,
        // 320).
        Assert.Equal(("Me", new PdfContentBounds(100, 320, 120, 340)), (comments[2].Author, comments[2].Bounds));
        var thread = PdfCommentThread.Group(comments)[0];
        Assert.Equal("c", Assert.Single(thread.Replies).Comment.Name);
        // What was read from the first file no longer names a comment of the second.
        Assert.Throws<InvalidOperationException>(() => PdfCommentWriter.Apply(reread, [], [], [comments[1] with { ObjectNumber = 999 }]));
        // Parents are found by /NM, and no comment here carries "missing".
        Assert.Throws<InvalidOperationException>(() => PdfCommentWriter.Apply(reread, [], [(0, "x", "d", "missing", null, null)], []));

        // Removing a note takes its popup; its reply, left without it, opens a thread of its own.
        comments = PdfCommentReader.Read(PdfDocument.Open(PdfCommentWriter.Apply(reread, [], [], [comments[0]])), true, []);
        Assert.Equal("c", Assert.Single(PdfCommentThread.Group(comments)).Comment.Name);
    }

    [Fact]
    public void LinksAndWidgetsReadWithTheirBoxesAndTheSmallestLimitWins()
    {
        // Field "zip" gets its name prefix from "addr" and passes MaxLen 9 to widget 7, while
        // widget 8 sets its own 5. The push button is a field but sits in no page's /Annots.
        byte[] pdf = Raw(
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [6 0 R 9 0 R] >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 400] /CropBox [20 30 300 400] /Annots [4 0 R 5 0 R 7 0 R 8 0 R 11 0 R 12 0 R] >>",
            "<< /Type /Annot /Subtype /Text /Rect [0 0 10 10] >>",
            "<< /Type /Annot /Subtype /Link /Rect [60 50 30 70] >>",
            "<< /T (addr) /Kids [10 0 R] >>",
            "<< /Type /Annot /Subtype /Widget /Parent 10 0 R /Rect [40 100 140 120] >>",
            "<< /Type /Annot /Subtype /Widget /Parent 10 0 R /MaxLen 5 /Rect [40 130 140 150] >>",
            "<< /FT /Btn /Ff 65536 /T (go) /Type /Annot /Subtype /Widget /Rect [0 0 1 1] >>",
            "<< /FT /Tx /T (zip) /Parent 6 0 R /MaxLen 9 /V (12345) /Kids [7 0 R 8 0 R] >>",
            "<< /Type /Annot /Subtype /Link /Rect [0 0 5 5] /Dest [3 0 R /Fit] >>",
            "<< /Type /Annot /Subtype /Link /Rect [0 0 5 5] /A << /S /URI /URI (https://example.org/) >> >>");
        var document = PdfDocument.Open(pdf);
        // Link indexes are positions in /Annots, the reversed rect reads back ordered, and the
        // destination array resolves to page index 0.
        Assert.Equal(
            [new PdfLinkInfo(1, 30, 50, 60, 70), new PdfLinkInfo(4, 0, 0, 5, 5) { PageIndex = 0 }, new PdfLinkInfo(5, 0, 0, 5, 5) { Uri = "https://example.org/" }],
            PdfLinkReader.ReadPage(document, 0));
        // The full name joins the parent chain with dots; the crop box does not shift the
        // coordinates.
        Assert.Equal(
            [new PdfFormWidgetInfo("addr.zip", 9, 2, 40, 100, 140, 120) { FieldType = "Tx", ObjectNumber = 7 }, new PdfFormWidgetInfo("addr.zip", 5, 3, 40, 130, 140, 150) { FieldType = "Tx", ObjectNumber = 8 }],
            PdfFormWidgetReader.ReadPage(document, 0));
        // Across widgets sharing a field name the smallest MaxLen wins: 5 from widget 8, not the
        // inherited 9.
        Assert.Equal(5, FormTextLimit.SmallestByName(document)["addr.zip"]);
        // The push button holds no value, so data merge cannot target it.
        Assert.Equal(new PdfFormFieldData("addr.zip", "12345"), Assert.Single(PdfFormDataExporter.Export(document).Fields));
    }

    [Fact]
    public void FormValuesFillDrawAndReadBack()
    {
        // The on state and /Off share stream 13, so only the state names tell the choices apart.
        const string states = "/AP << /N << /{0} 13 0 R /Off 13 0 R >> >>";
        // By the standard field-flag bits, 16777216 is comb, 49152 is radio with no toggle to off,
        // 131072 is combo box and 2097152 is multiple selection.
        byte[] pdf = Raw(
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R 5 0 R 6 0 R 7 0 R 10 0 R 11 0 R] /DA (/Helv 0 Tf 0 g) >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 300] /Annots [4 0 R 5 0 R 6 0 R 8 0 R 9 0 R 10 0 R 11 0 R] >>",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /Rect [20 250 220 280] /P 3 0 R >>",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (code) /Ff 16777216 /MaxLen 4 /Rect [20 200 100 220] >>",
            "<< /Type /Annot /Subtype /Widget /FT /Btn /T (agree) /Rect [20 170 30 180] " + string.Format(states, "Yes") + " /AS /Off >>",
            "<< /FT /Btn /Ff 49152 /T (size) /Kids [8 0 R 9 0 R] >>",
            "<< /Type /Annot /Subtype /Widget /Parent 7 0 R /Rect [40 170 50 180] " + string.Format(states, "S") + " >>",
            "<< /Type /Annot /Subtype /Widget /Parent 7 0 R /Rect [60 170 70 180] " + string.Format(states, "M") + " >>",
            "<< /Type /Annot /Subtype /Widget /FT /Ch /Ff 131072 /T (color) /Opt [[(r) (Red)] [(b) (Blue)]] /Rect [20 120 120 140] >>",
            "<< /Type /Annot /Subtype /Widget /FT /Ch /Ff 2097152 /T (tags) /Opt [(x) (y) (z)] /Rect [20 40 120 100] >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>",
            Stream("0 0 0 rg 0 0 10 10 re f", "/Type /XObject /Subtype /Form /BBox [0 0 10 10]"));
        var document = PdfDocument.Open(pdf);
        // The field kinds, inherited from the parent where the widget states none, and the comb flag.
        Assert.Equal([("Tx", false), ("Tx", true), ("Btn", false), ("Btn", false)],
            PdfFormWidgetReader.ReadPage(document, 0).Take(4).Select(widget => (widget.FieldType, widget.Comb)));
        // Before filling, the text widget has no appearance, so nothing dark shows in its box.
        Assert.Equal(0, DarkPixels(pdf, 20, 250, 220, 280));
        // A value for a field that does not exist is skipped without an error.
        byte[] filled = PdfFormFiller.Fill(document,
            new Dictionary<string, string> { ["name"] = "Zoë Kraus", ["code"] = "AB12", ["nobody"] = "ignored" },
            new Dictionary<string, string> { ["color"] = "b" },
            new Dictionary<string, IReadOnlyList<string>> { ["tags"] = ["z", "x"] },
            new Dictionary<string, bool> { ["agree"] = true },
            new Dictionary<string, string> { ["size"] = "M" },
            new Dictionary<string, double> { ["name"] = 14 },
            new Dictionary<string, FormTextStyle> { ["name"] = new("Times-Bold", new PdfRgbColor(0, 0, 1)) });

        var values = PdfFormDataExporter.Export(PdfDocument.Open(filled)).Fields.ToDictionary(field => field.Name, field => field.Value);
        // A multiple selection exports in the order chosen, joined by newlines; the check box
        // exports its on-state name.
        Assert.Equal(("Zoë Kraus", "AB12", "Yes", "M", "b", "z\nx"),
            (values["name"], values["code"], values["agree"], values["size"], values["color"], values["tags"]));
        var sharp = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(filled), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import);
        var annotations = sharp.Pages[0].Elements.GetArray("/Annots")!;
        string Appearance(int index) => Encoding.Latin1.GetString(annotations.Elements.GetDictionary(index)!.Elements
            .GetDictionary("/AP")!.Elements.GetDictionary("/N")!.Stream.UnfilteredValue);
        // The size and style given for "name" replace the zero size of /DA, and Times-Bold is
        // drawn through the resource name /TiBo.
        Assert.Contains("/TiBo 14 Tf 0 0 1 rg", Appearance(0));
        // The ë is written as its single Latin1 byte inside the literal string.
        Assert.Contains("(Zo\u00EB Kraus) Tj", Appearance(0));
        // A comb field puts one letter in each of its four cells.
        Assert.Equal(4, Appearance(1).Split(" Tj").Length - 1);
        // A choice shows its display text, "Blue", while the stored value stays the export value
        // "b".
        Assert.Contains("(Blue) Tj", Appearance(5));
        // Annotations 3 and 4 are the radio kids; only the chosen one takes its state and the
        // other sits at /Off.
        Assert.Equal(["/Off", "/M"], [annotations.Elements.GetDictionary(3)!.Elements.GetName("/AS"), annotations.Elements.GetDictionary(4)!.Elements.GetName("/AS")]);
        Assert.True(DarkPixels(filled, 20, 250, 220, 280) > 20);

        // A radio value that no kid's appearance names is refused.
        Assert.Throws<ArgumentException>(() => PdfFormFiller.Fill(document, new Dictionary<string, string>(), new Dictionary<string, string>(),
            new Dictionary<string, IReadOnlyList<string>>(), new Dictionary<string, bool>(), new Dictionary<string, string> { ["size"] = "XL" },
            new Dictionary<string, double>()));
    }

    [Fact]
    public void AFieldBorderIsStoredAndDrawnAsChosen()
    {
        byte[] pdf = Raw(
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R 5 0 R] /DA (/Helv 0 Tf 0 g) >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 300] /Annots [4 0 R 5 0 R] >>",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /V (Ada) /Rect [20 250 220 280] /MK << /BG [1] >> >>",
            "<< /Type /Annot /Subtype /Widget /FT /Btn /T (agree) /Rect [20 170 30 180] >>");
        var red = new PdfRgbColor(1, 0, 0);
        (string Style, string Drawn) Border(byte[] file)
        {
            var widget = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(file), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Import)
                .Pages[0].Elements.GetArray("/Annots")!.Elements.GetDictionary(0)!;
            return (widget.Elements.GetDictionary("/BS")!.Elements.GetName("/S"),
                Encoding.Latin1.GetString(widget.Elements.GetDictionary("/AP")!.Elements.GetDictionary("/N")!.Stream.UnfilteredValue));
        }

        byte[] bordered = PdfFormFiller.SetBorder(PdfDocument.Open(pdf), "name", red, 2, PdfFormFieldBorderStyle.Dashed);
        var dashed = Border(bordered);
        Assert.Equal("/D", dashed.Style);
        // The look the field's menu keeps as a preset reads back, a gray background as RGB.
        var look = PdfFormWidgetReader.ReadPage(PdfDocument.Open(bordered), 0)[0];
        // The /MK background of one gray value, 1, reads back as white RGB.
        Assert.Equal(("D", 2.0, red, new PdfRgbColor(1, 1, 1)), (look.BorderStyle, look.BorderWidth, look.BorderColor, look.FillColor));
        // The fill covers the whole 200 × 30 box. The 2-point stroke is inset by half its width,
        // 1, so it spans 198 × 28 and stays inside.
        Assert.Contains("1 g 0 0 200 30 re f\n[3] 0 d 2 w 1 0 0 RG 1 1 198 28 re S", dashed.Drawn);
        Assert.Contains("(Ada) Tj", dashed.Drawn);
        // An underline runs the full width at y = 1, half the stroke width up from the bottom.
        Assert.Contains("2 w 1 0 0 RG 0 1 m 200 1 l S", Border(PdfFormFiller.SetBorder(PdfDocument.Open(pdf), "name", red, 2, PdfFormFieldBorderStyle.Underline)).Drawn);
        // No color and zero width draw no stroke at all.
        Assert.DoesNotContain(" RG", Border(PdfFormFiller.SetBorder(PdfDocument.Open(pdf), "name", null, 0, PdfFormFieldBorderStyle.Solid)).Drawn);
        // A check box has no drawn text appearance to redraw.
        Assert.Throws<InvalidOperationException>(() => PdfFormFiller.SetBorder(PdfDocument.Open(pdf), "agree", red, 1, PdfFormFieldBorderStyle.Solid));
    }

    [Fact]
    public void RecognisedBlanksAreNamedAfterTheirLabelsAndAnAcceptedOneBecomesAField()
    {
        // Four blanks follow: underscores typed after a label, a ruled line beside a label, a
        // drawn box under a label, and a line that starts under printed text.
        const string content = "BT /F1 12 Tf 50 500 Td (Name: __________) Tj ET "
            + "BT /F1 12 Tf 50 400 Td (Date) Tj ET 90 398 m 250 398 l S "
            + "BT /F1 12 Tf 50 330 Td (Notes) Tj ET 50 260 200 60 re S "
            + "BT /F1 12 Tf 50 200 Td (Printed over) Tj ET 45 198 m 200 198 l S";
        byte[] pdf = Raw(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 400 600] /Resources << /Font << /F1 5 0 R >> >> /Contents 4 0 R >>",
            Stream(content),
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        var document = PdfDocument.Open(pdf);
        var review = PdfFormRecognitionReview.Recognize(document);
        var byName = review.Proposals.ToDictionary(proposal => proposal.SuggestedName);
        Assert.Equal(["Name", "Notes", "Date", "Field"], review.Proposals.Select(p => p.SuggestedName));
        // Only the line reaching under "Printed over" covers printed text, and it gets the generic
        // name "Field".
        Assert.Equal([false, false, false, true], review.Proposals.Select(p => p.CoversPrintedText));
        var name = byName["Name"].Bounds;
        // The blank starts after the label text at x 50, so its edge depends on glyph widths;
        // hence a range.
        Assert.InRange(name.Left, 80, 95);
        Assert.InRange(name.Bottom, 494, 500);
        // The proposal sits one point inside the drawn rectangle 50 260 200 60, so it spans 51 to
        // 249 across and 261 to 319 up.
        Assert.Equal(new PdfContentBounds(51, 261, 249, 319), byName["Notes"].Bounds);

        review = review.Accept(byName["Name"].Id, "Full name").Reject(byName["Date"].Id);
        var filled = PdfDocument.Open(review.ApplyAccepted(document));
        // Only the accepted proposal becomes a widget; the rejected one and those never reviewed
        // add none.
        var widget = Assert.Single(PdfFormWidgetReader.ReadPage(filled, 0));
        Assert.Equal(("Full name", name.Left, name.Top), (widget.FieldName, widget.Left, widget.Top));
        Assert.Equal("Full name", Assert.Single(PdfFormDataExporter.Export(filled).Fields).Name);
        // The field now exists, so the same name is refused the next time.
        Assert.Throws<InvalidOperationException>(() => review.ApplyAccepted(filled));
        // An id that no proposal carries is refused.
        Assert.Throws<ArgumentException>(() => review.Reject("none"));
    }

    /// <summary>Dark pixels PDFium draws, widgets included, inside a box of a 300 × 300 point page.</summary>
    private static int DarkPixels(byte[] pdf, int left, int bottom, int right, int top)
    {
        // A scale of 1.0 renders one pixel per point, so a 300-point page is 300 pixels tall.
        using var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1.0));
        using var page = reader.GetPageReader(0);
        byte[] pixels = page.GetImage(RenderFlags.RenderAnnotations);
        int width = page.GetPageWidth(), dark = 0;
        // Image rows run top-down while PDF y runs up, so a box from bottom to top maps to rows
        // 300 − top through 300 − bottom.
        for (int y = 300 - top; y < 300 - bottom; y++)
            for (int x = left; x < right; x++)
                if (pixels[(y * width + x) * 4 + 3] > 128 && pixels[(y * width + x) * 4 + 2] < 128) dark++;
        return dark;
    }
}
