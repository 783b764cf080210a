using System.IO.Compression;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Editing;
using KillerPdf.Engine.Fonts;
using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Rendering;
using KillerPdf.Engine.Security;
using KillerPdf.Engine.Writing;
using KillerPDF.Services;

namespace KillerPDF.Tests;

/// <summary>Whole-file jobs as the program runs them: split, reduce, protected save, merge arrangement,
/// ZIP export, form values, redaction, comments.</summary>
public sealed class DocumentFileJobsTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own temporary folder, and
    /// Dispose deletes it with everything written into it.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("kpdf-jobs").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>One page per width, each 100 points high.</summary>
    private string Made(string name, params int[] widths)
    {
        var builder = new PdfDocumentBuilder();
        // Every page gets a small filled square so that no page has empty content.
        foreach (int width in widths) builder.AddPage(width, 100, new PdfContentStreamBuilder().Rectangle(0, 0, 10, 10).Fill());
        string path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    /// <summary>
    /// Only width and rotation are compared. Made always uses height 100, so the width alone tells
    /// the pages apart.
    /// </summary>
    private static IEnumerable<(double Width, int Rotation)> Pages(string path)
        => PdfPageInformation.Read(PdfDocument.Open(File.ReadAllBytes(path))).Select(page => (page.Width, page.Rotation));

    [Fact]
    public void SplitWritesEachPartWithItsPagesAndReplacesOnlyWhenAllowed()
    {
        string source = Made("source.pdf", 100, 200, 300);
        string output = Path.Combine(_folder, "parts");
        // Three pages taken two at a time make two parts: part-1 holds pages 1 and 2, and part-2
        // holds page 3.
        var parts = PageSplit.Plan(PageSplitMode.EveryN, 3, 2, "part");

        // The turn map is keyed by zero-based source page. Key 1 is the 200-wide page, so it lands
        // second in part-1 turned 90. The return value is the number of parts written.
        Assert.Equal(2, PageSplit.Write(source, output, parts, new Dictionary<int, int> { [1] = 90 }, overwrite: false));
        Assert.Equal([(100, 0), (200, 90)], Pages(Path.Combine(output, "part-1.pdf")));
        Assert.Equal([(300, 0)], Pages(Path.Combine(output, "part-2.pdf")));

        // Existing part files make a write without overwrite throw. The write that follows with
        // overwrite replaces them without the turn, and leaves no extra files in the folder.
        Assert.Throws<IOException>(() => PageSplit.Write(source, output, parts, new Dictionary<int, int>(), overwrite: false));
        PageSplit.Write(source, output, parts, new Dictionary<int, int>(), overwrite: true);
        Assert.Equal([(100, 0), (200, 0)], Pages(Path.Combine(output, "part-1.pdf")));
        Assert.Equal(["part-1.pdf", "part-2.pdf"], Directory.GetFiles(output).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void ReducingAFileWithAnImageMakesItSmallerAndReportsBothSizes()
    {
        // Left to right from dark to mid red, green and blue, with noise so that it does not deflate.
        const int side = 600;
        var rgb = new byte[side * side * 3];
        var noise = new Random(3);
        // Each channel is the column scaled to 0..127 plus noise of 0..63. At the middle column,
        // 300 * 255 / 600 / 2 = 63, so the values there run from 63 to 126.
        for (int i = 0; i < rgb.Length; i++) rgb[i] = (byte)(i / 3 % side * 255 / side / 2 + noise.Next(64));
        var builder = new PdfDocumentBuilder();
        // An uncompressed 600 by 600 RGB image is 1,080,000 bytes of stream, which makes the
        // original file large.
        builder.AddPage(150, 150, new PdfContentStreamBuilder().DrawImage(PdfImage.FromRgb(side, side, rgb, CompressionLevel.NoCompression), 0, 0, 150, 150));
        string finished = Path.Combine(_folder, "big.pdf"), destination = Path.Combine(_folder, "small.pdf");
        File.WriteAllBytes(finished, builder.Build());
        // The file has no password, so the capture is taken with none.
        var plain = OpenedProtection.Capture(finished, null);

        // The work path is scratch space, and it must not remain once the reduction finishes.
        var result = ProtectedDocumentFiles.ReduceSize(finished, destination, Path.Combine(_folder, "work.pdf"),
            new PdfImageDownsampleOptions(true, 72, 60), CancellationToken.None, plain);

        Assert.Equal((new FileInfo(finished).Length, new FileInfo(destination).Length), (result.Before, result.After));
        // A tenfold cut must come from downsampling, because the noise keeps deflate from
        // shrinking the image much.
        Assert.True(result.After < result.Before / 10, $"{result.After} of {result.Before} bytes");
        Assert.Equal([(150, 0)], Pages(destination));
        Assert.False(File.Exists(Path.Combine(_folder, "work.pdf")));
        // Drawn 150 points wide at 72 pixels per inch: 150 pixels, the middle still mid-dark.
        var reduced = PdfDocument.Open(File.ReadAllBytes(destination));
        // Objects 1 to 20 are searched on the assumption that the reduced file stays small.
        // Exactly one image stream must be left.
        var image = Assert.Single(Enumerable.Range(1, 20).Select(reduced.Resolve).OfType<PdfStream>(), stream =>
            stream.Dictionary.TryGetValue(new PdfName("Subtype"u8), out var subtype) && ((PdfName)subtype).ValueAsLatin1() == "Image");
        Assert.Equal(150, ((PdfInteger)image.Dictionary[new PdfName("Width"u8)]).Value);
        var frame = new PdfPageRenderer(reduced).Render(0, new PdfRenderOptions(150, 150));
        // Pixel (75, 75) of a four-byte, 150-wide frame starts at byte (75 * 150 + 75) * 4 =
        // 45300. The range 40..140 allows some slack around the source's 63..126.
        Assert.InRange(frame.Pixels.Span[(75 * 150 + 75) * 4 + 2], 40, 140);
    }

    [Fact]
    public void OwnerProtectedFileIsWorkedOnPlainAndSealedAgainOnSave()
    {
        string source = Made("protected.pdf", 120);
        var made = PdfSharp.Pdf.IO.PdfReader.Open(source, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        made.SecuritySettings.OwnerPassword = "owner";
        made.SecuritySettings.PermitExtractContent = false;
        made.Save(source);
        string working = Path.Combine(_folder, "working.pdf"), saved = Path.Combine(_folder, "saved.pdf");

        // The password callback throws, which proves that an owner-only file opens without asking
        // for a password.
        var opened = ProtectedDocumentFiles.PrepareWorkingCopy(source, working, (_, _) => throw new InvalidOperationException("not needed"));
        // Stripping the encryption from the working copy does not count as an unsaved change.
        Assert.Equal((true, false), (opened.Stripped, opened.StartsDirty));
        Assert.False(PdfDocument.Open(File.ReadAllBytes(working)).IsEncrypted);

        Assert.True(ProtectedDocumentFiles.Publish(working, saved, opened.Protection));
        var reopened = PdfDocument.Open(File.ReadAllBytes(saved));
        Assert.True(reopened.IsEncrypted && reopened.CanReadPageContent);
        // The permission that was withheld before the save is still withheld after sealing.
        Assert.False(reopened.DeclaredPermissions!.AllowContentCopying);
        reopened.Authenticate("owner");
        Assert.Equal(PdfPasswordAuthenticationRole.Owner, reopened.PasswordAuthenticationRole);
        Assert.Equal([(120, 0)], Pages(saved));

        // A file that needs a user password holds no key: its copies cannot be sealed.
        var locked = PdfSharp.Pdf.IO.PdfReader.Open(Made("locked.pdf", 120), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        locked.SecuritySettings.UserPassword = "user";
        locked.Save(Path.Combine(_folder, "locked.pdf"));
        var unheld = OpenedProtection.Capture(Path.Combine(_folder, "locked.pdf"), null);
        // Without the user password the file keeps its encryption but holds no key, so it cannot
        // be sealed.
        Assert.Equal((true, false), (unheld.KeepsEncryption, unheld.CanSeal));
        // Publishing refuses to write a copy it cannot seal, rather than saving it plain.
        Assert.Throws<InvalidOperationException>(() => ProtectedDocumentFiles.Publish(working, saved, unheld));
        // Opened with its password, it is worked on plain too, and sealed again under that password.
        var held = OpenedProtection.Capture(Path.Combine(_folder, "locked.pdf"), "user");
        PdfEngineIntegration.WritePlainThrowawayCopy(held.OpenHeld(File.ReadAllBytes(Path.Combine(_folder, "locked.pdf")))!, working);
        Assert.False(PdfDocument.Open(File.ReadAllBytes(working)).IsEncrypted);
        Assert.True(ProtectedDocumentFiles.Publish(working, saved, held));
        var resealed = PdfDocument.Open(File.ReadAllBytes(saved));
        // The sealed copy cannot be read until the user password is given.
        Assert.False(resealed.CanReadPageContent);
        resealed.Authenticate("user");
        Assert.True(resealed.CanReadPageContent);
    }

    [Fact]
    public void TurningAPageAddsTheTurnToItsRotationAndLeavesTheOthers()
    {
        string path = Made("turn.pdf", 100, 200);
        // Turns add up: page 1 gets 90 twice to make 180. Page 0 turned by -90 reads back as 270,
        // so negative turns wrap into 0..359.
        PdfEngineIntegration.TurnPage(path, 1, 90);
        PdfEngineIntegration.TurnPage(path, 1, 90);
        PdfEngineIntegration.TurnPage(path, 0, -90);
        Assert.Equal([(100, 270), (200, 180)], Pages(path));
    }

    [Fact]
    public void RenderRecoveryWritesEachCopyAsItsRouteSaysAndReadsBackOnlyItsOwn()
    {
        // The render thread's failure is found however deeply it is wrapped, and nothing else is.
        Assert.True(RenderFailureRecovery.IsRenderThreadFailure(new AggregateException(new InvalidOperationException("",
            new System.Runtime.InteropServices.COMException("", RenderFailureRecovery.RenderThreadFailureHResult)))));
        // A COM failure with any other HRESULT is not the render thread's failure.
        Assert.False(RenderFailureRecovery.IsRenderThreadFailure(new System.Runtime.InteropServices.COMException("", 1)));
        string Protected(string name, bool user)
        {
            var made = PdfSharp.Pdf.IO.PdfReader.Open(Made(name, 120), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
            if (user) made.SecuritySettings.UserPassword = "user";
            else made.SecuritySettings.OwnerPassword = "owner";
            made.Save(Path.Combine(_folder, name));
            return Path.Combine(_folder, name);
        }
        string plain = Made("plain.pdf", 100), owner = Protected("owner.pdf", false), working = Path.Combine(_folder, "working.pdf");
        var none = OpenedProtection.Capture(plain, null);
        // The callback never runs for an owner-only file, so it can answer false.
        var held = ProtectedDocumentFiles.PrepareWorkingCopy(owner, working, (_, _) => false).Protection;

        // Read-only is never written; a plain copy of an encrypted original only under its encryption.
        Assert.Equal(RecoveryRoute.NotWritten, RenderFailureRecovery.Route(true, true, held));
        // A user-password file opened without its password holds no key to seal with.
        Assert.Equal(RecoveryRoute.NotWritten, RenderFailureRecovery.Route(false, true, OpenedProtection.Capture(Protected("user.pdf", true), null)));
        Assert.Equal(RecoveryRoute.Plain, RenderFailureRecovery.Route(false, false, none));
        var route = RenderFailureRecovery.Route(false, true, held);
        Assert.Equal(RecoveryRoute.UnderItsEncryption, route);

        string folder = RenderFailureRecovery.CreateFolder(_folder);
        // The index passed to CopyPath keeps copies from the same folder apart.
        string first = RenderFailureRecovery.CopyPath(folder, "plain.pdf", 0), second = RenderFailureRecovery.CopyPath(folder, "owner.pdf", 1);
        RenderFailureRecovery.WriteCopy(plain, first, RecoveryRoute.Plain, none);
        RenderFailureRecovery.WriteCopy(working, second, route, held);
        // Writing a copy to a path that already exists throws instead of replacing it.
        Assert.Throws<IOException>(() => RenderFailureRecovery.WriteCopy(plain, first, RecoveryRoute.Plain, none));
        var sealedCopy = PdfDocument.Open(File.ReadAllBytes(second));
        Assert.True(sealedCopy.IsEncrypted && sealedCopy.CanReadPageContent);
        // A protected copy may go back home only while its capture still shows it encrypted.
        Assert.True(RenderFailureRecovery.MayReturnHome(new(owner, second, "owner.pdf", Protected: true), OpenedProtection.Capture(second, null)));

        // The restart reads back the copies in the manifest's folder that exist or whose loss it records.
        string manifest = RenderFailureRecovery.WriteManifest(folder, [
            new(plain, first, "plain.pdf"), new(owner, second, "owner.pdf", Protected: true),
            new(null, Path.Combine(folder, "03-made.pdf"), "made.pdf", RecoveryError: "not sealed"),
            new(null, Path.Combine(folder, "04-gone.pdf"), "gone.pdf"), new(plain, plain, "outside.pdf")]);
        var read = RenderFailureRecovery.ReadManifest(manifest);
        Assert.Equal(["plain.pdf", "owner.pdf", "made.pdf"], read.Select(document => document.SuggestedName));
        // The plain copy is skipped. The sealed copy gives no restart line, while the lost copy
        // gives its name with its error.
        Assert.Equal([null, "made.pdf: not sealed"], read.Select(document => RenderFailureRecovery.RestartLine(document, "{0}", document.RecoveryError is null, null)).Skip(1));
        // A manifest that cannot be parsed reads as empty rather than throwing.
        File.WriteAllText(manifest, "[");
        Assert.Empty(RenderFailureRecovery.ReadManifest(manifest));
    }

    [Fact]
    public void MergeArrangementAppliedToTheMergedFileKeepsTheArrangedPagesInOrder()
    {
        string first = Made("a.pdf", 100, 110), second = Made("b.pdf", 120);
        string merged = Path.Combine(_folder, "merged.pdf");
        // Building from an empty file yields the merged pages 100, 110 and 120 in that order.
        var editor = new PdfIncrementalPageEditor(PdfDocument.Open(new PdfDocumentBuilder().Build()));
        editor.InsertImportedPages(0, PdfDocument.Open(File.ReadAllBytes(first)), [0, 1]);
        editor.InsertImportedPages(2, PdfDocument.Open(File.ReadAllBytes(second)), [0]);
        File.WriteAllBytes(merged, editor.Build());

        var arrangement = MergePageArrangement.For([(first, 2), (second, null)]);
        // Removing the 100 leaves 110, 120. Moving the second of these to the front gives 120,
        // 110.
        arrangement.RemoveAt([0]);
        arrangement.MoveTo([1], 0);
        // The plan is given the real page count of each file.
        var plan = MergePageArrangement.Plan(arrangement.Pages, [(first, 2), (second, 1)])!;
        MergePageArrangement.Apply(merged, plan);

        Assert.Equal([(120, 0), (110, 0)], Pages(merged));
    }

    [Fact]
    public void ZipExportHoldsTheFileUnderItsOwnNameAndNeverReplacesIt()
    {
        string source = Made("report.pdf", 100), archive = Path.Combine(_folder, "report.zip");
        PdfZipExport.Write(source, archive);

        using (var zip = ZipFile.OpenRead(archive))
        {
            var entry = Assert.Single(zip.Entries);
            Assert.Equal("report.pdf", entry.FullName);
            using var copy = new MemoryStream();
            entry.Open().CopyTo(copy);
            Assert.Equal(File.ReadAllBytes(source), copy.ToArray());
        }
        // The "." segment still resolves to the source itself, and writing the archive over its
        // own source is refused.
        Assert.Throws<ArgumentException>(() => PdfZipExport.Write(source, Path.Combine(_folder, ".", "report.pdf")));
    }

    [Fact]
    public void FormValuesAppliedToTheFileReadBack()
    {
        string path = Path.Combine(_folder, "form.pdf");
        File.WriteAllBytes(path, CommentsAndFormsTests.Raw(
            "<< /Type /Catalog /Pages 2 0 R /AcroForm << /Fields [4 0 R 5 0 R 6 0 R] /DA (/Helv 0 Tf 0 g) >> >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 300] /Annots [4 0 R 5 0 R 6 0 R] >>",
            "<< /Type /Annot /Subtype /Widget /FT /Tx /T (name) /Rect [20 250 220 280] >>",
            "<< /Type /Annot /Subtype /Widget /FT /Ch /Ff 131072 /T (color) /Opt [(red) (blue)] /Rect [20 200 120 220] >>",
            "<< /Type /Annot /Subtype /Widget /FT /Btn /T (agree) /Rect [20 170 30 180] /AP << /N << /Yes 7 0 R /Off 7 0 R >> >> /AS /Off >>",
            CommentsAndFormsTests.Stream("0 0 10 10 re f", "/Type /XObject /Subtype /Form /BBox [0 0 10 10]")));

        PdfEngineIntegration.ApplyFormValues(path, new PdfEngineIntegration.FormEdits(
            new() { ["name"] = "Ada" }, new() { ["color"] = "blue" }, [], new() { ["agree"] = true }, [], [], null));

        var values = PdfFormDataExporter.Export(PdfDocument.Open(File.ReadAllBytes(path))).Fields.ToDictionary(field => field.Name, field => field.Value);
        // A checked box is stored as its on-state name, which is the non-Off key under /AP /N.
        Assert.Equal(("Ada", "blue", "Yes"), (values["name"], values["color"], values["agree"]));
    }

    [Fact]
    public void RedactionFromAMarkLeavesNoCoveredTextAndARefusedRasterPageLeavesTheFile()
    {
        // The font is read from a fixed Linux path, so this test needs DejaVu Sans installed
        // there.
        var font = TrueTypeFont.Load(File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf"));
        var builder = new PdfDocumentBuilder();
        builder.AddPage(612, 792, new PdfContentStreamBuilder().BeginText().SetFont(font, 11)
            .SetTextMatrix(1, 0, 0, 1, 72, 700).ShowUnicodeText("Keep secret words").EndText());
        builder.AddPage(612, 792, new PdfContentStreamBuilder()
            .DrawImage(PdfImage.FromRgb(1, 1, [200, 200, 255], CompressionLevel.Fastest), 60, 690, 400, 30)
            .BeginText().SetFont(font, 11).SetTextMatrix(1, 0, 0, 1, 72, 700).ShowUnicodeText("Pictured").EndText());
        string path = Path.Combine(_folder, "redact.pdf");
        File.WriteAllBytes(path, builder.Build());
        string Text(int page)
        {
            using var content = PdfContentDocument.Open(path);
            return string.Join(" ", content.GetPage(page).Words.Select(word => word.Text));
        }
        PdfContentBounds secret, pictured;
        using (var content = PdfContentDocument.Open(path))
            (secret, pictured) = (content.GetPage(1).Words[1].BoundingBox, content.GetPage(2).Words[0].BoundingBox);

        PdfEngineIntegration.WriteRedactionMarks(path,
            [new(0, secret.Left, secret.Bottom, secret.Right, secret.Top, "X", new PdfRgbColor(1, 0, 0), 4)]);
        var mark = Assert.Single(PdfEngineIntegration.ReadRedactionMarks(PdfEngineIntegration.OpenForReading(File.ReadAllBytes(path))));
        Assert.Equal((0, "X", new PdfRgbColor(1, 0, 0), 4L), (mark.PageIndex, mark.OverlayText, mark.FillColor, mark.AnnotationFlags));
        // Bounds are page-relative both ways; the file keeps two decimals.
        Assert.True(Math.Abs(mark.Left - secret.Left) + Math.Abs(mark.Top - secret.Top) < 0.02);

        // The word on page 2 lies over an image, so that page can only be redacted by rasterizing
        // it.
        PdfRedactionRegion[] regions = [new(0, new(mark.Left, mark.Bottom, mark.Right, mark.Top)), new(1, pictured)];
        byte[] before = File.ReadAllBytes(path);
        IReadOnlyList<int>? asked = null;
        // The callback receives the page indexes that need rasterizing, and returning false
        // cancels the whole job.
        Assert.Throws<OperationCanceledException>(() => PdfEngineIntegration.ApplyRedaction(path, regions, [], more => (asked = more) is null));
        Assert.Equal([1], asked);
        // A cancelled redaction leaves the file byte for byte as it was.
        Assert.Equal(before, File.ReadAllBytes(path));

        PdfEngineIntegration.ApplyRedaction(path, regions, [], _ => true);
        // The mark's overlay text now stands where the word was.
        Assert.Equal(("Keep words X", ""), (Text(1), Text(2)));
    }

    [Fact]
    public void CommentEditsAdditionsAndRemovalsWriteBackUnderTheUsersName()
    {
        string path = Path.Combine(_folder, "comments.pdf");
        File.WriteAllBytes(path, CommentsAndFormsTests.Raw(
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 300 400] /Annots [4 0 R 5 0 R] >>",
            "<< /Type /Annot /Subtype /Text /Rect [100 320 120 340] /NM (a) /Contents (Hello) >>",
            "<< /Type /Annot /Subtype /Text /Rect [100 200 120 220] /NM (b) /Contents (Gone) >>"));
        var comments = PdfCommentReader.Read(PdfDocument.Open(File.ReadAllBytes(path)), false, []);

        PdfEngineIntegration.ApplyCommentEdits(path, [new CommentTextEdit(comments[0], "Edited"),
            new CommentAddition(0, "Answer", "c", "a"), new CommentRemoval(comments[1])]);

        comments = PdfCommentReader.Read(PdfDocument.Open(File.ReadAllBytes(path)), false, []);
        // The removed comment is gone. The edited comment keeps its missing author, and only the
        // added one gets the user's name.
        Assert.Equal([("Edited", null), ("Answer", Environment.UserName)], comments.Select(c => (c.Contents, c.Author)));
    }
}
