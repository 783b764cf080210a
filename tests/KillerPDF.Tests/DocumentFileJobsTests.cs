using System.IO.Compression;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Editing;
using KillerPdf.Engine.Security;
using KillerPdf.Engine.Writing;
using KillerPDF.Services;

namespace KillerPDF.Tests;

/// <summary>Whole-file jobs as the program runs them: split, reduce, protected save, merge arrangement.</summary>
public sealed class DocumentFileJobsTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("kpdf-jobs").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>One page per width, each 100 points high.</summary>
    private string Made(string name, params int[] widths)
    {
        var builder = new PdfDocumentBuilder();
        foreach (int width in widths) builder.AddPage(width, 100, new PdfContentStreamBuilder().Rectangle(0, 0, 10, 10).Fill());
        string path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, builder.Build());
        return path;
    }

    private static IEnumerable<(double Width, int Rotation)> Pages(string path)
        => PdfPageInformation.Read(PdfDocument.Open(File.ReadAllBytes(path))).Select(page => (page.Width, page.Rotation));

    [Fact]
    public void SplitWritesEachPartWithItsPagesAndReplacesOnlyWhenAllowed()
    {
        string source = Made("source.pdf", 100, 200, 300);
        string output = Path.Combine(_folder, "parts");
        var parts = PageSplit.Plan(PageSplitMode.EveryN, 3, 2, "part");

        Assert.Equal(2, PageSplit.Write(source, output, parts, new Dictionary<int, int> { [1] = 90 }, overwrite: false));
        Assert.Equal([(100, 0), (200, 90)], Pages(Path.Combine(output, "part-1.pdf")));
        Assert.Equal([(300, 0)], Pages(Path.Combine(output, "part-2.pdf")));

        Assert.Throws<IOException>(() => PageSplit.Write(source, output, parts, new Dictionary<int, int>(), overwrite: false));
        PageSplit.Write(source, output, parts, new Dictionary<int, int>(), overwrite: true);
        Assert.Equal([(100, 0), (200, 0)], Pages(Path.Combine(output, "part-1.pdf")));
        Assert.Equal(["part-1.pdf", "part-2.pdf"], Directory.GetFiles(output).Select(Path.GetFileName).Order());
    }

    [Fact]
    public void ReducingAFileWithAnImageMakesItSmallerAndReportsBothSizes()
    {
        const int side = 600;
        var rgb = new byte[side * side * 3];
        new Random(3).NextBytes(rgb);
        var builder = new PdfDocumentBuilder();
        builder.AddPage(150, 150, new PdfContentStreamBuilder().DrawImage(PdfImage.FromRgb(side, side, rgb, CompressionLevel.NoCompression), 0, 0, 150, 150));
        string finished = Path.Combine(_folder, "big.pdf"), destination = Path.Combine(_folder, "small.pdf");
        File.WriteAllBytes(finished, builder.Build());
        var plain = OpenedProtection.Capture(finished, null);

        var result = ProtectedDocumentFiles.ReduceSize(finished, destination, Path.Combine(_folder, "work.pdf"),
            new PdfImageDownsampleOptions(true, 72, 60), CancellationToken.None, plain);

        Assert.Equal((new FileInfo(finished).Length, new FileInfo(destination).Length), (result.Before, result.After));
        Assert.True(result.After < result.Before / 10, $"{result.After} of {result.Before} bytes");
        Assert.Equal([(150, 0)], Pages(destination));
        Assert.False(File.Exists(Path.Combine(_folder, "work.pdf")));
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

        var opened = ProtectedDocumentFiles.PrepareWorkingCopy(source, working, (_, _) => throw new InvalidOperationException("not needed"));
        Assert.Equal((true, false), (opened.Stripped, opened.StartsDirty));
        Assert.False(PdfDocument.Open(File.ReadAllBytes(working)).IsEncrypted);

        Assert.True(ProtectedDocumentFiles.Publish(working, saved, opened.Protection));
        var reopened = PdfDocument.Open(File.ReadAllBytes(saved));
        Assert.True(reopened.IsEncrypted && reopened.CanReadPageContent);
        Assert.False(reopened.DeclaredPermissions!.AllowContentCopying);
        reopened.Authenticate("owner");
        Assert.Equal(PdfPasswordAuthenticationRole.Owner, reopened.PasswordAuthenticationRole);
        Assert.Equal([(120, 0)], Pages(saved));

        // A file that needs a user password holds no key: its copies cannot be sealed.
        var locked = PdfSharp.Pdf.IO.PdfReader.Open(Made("locked.pdf", 120), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        locked.SecuritySettings.UserPassword = "user";
        locked.Save(Path.Combine(_folder, "locked.pdf"));
        var unheld = OpenedProtection.Capture(Path.Combine(_folder, "locked.pdf"), null);
        Assert.Equal((true, false), (unheld.KeepsEncryption, unheld.CanSeal));
        Assert.Throws<InvalidOperationException>(() => ProtectedDocumentFiles.Publish(working, saved, unheld));
        Assert.True(OpenedProtection.Capture(Path.Combine(_folder, "locked.pdf"), "user").CanSeal);
    }

    [Fact]
    public void MergeArrangementAppliedToTheMergedFileKeepsTheArrangedPagesInOrder()
    {
        string first = Made("a.pdf", 100, 110), second = Made("b.pdf", 120);
        string merged = Path.Combine(_folder, "merged.pdf");
        var editor = new PdfIncrementalPageEditor(PdfDocument.Open(new PdfDocumentBuilder().Build()));
        editor.InsertImportedPages(0, PdfDocument.Open(File.ReadAllBytes(first)), [0, 1]);
        editor.InsertImportedPages(2, PdfDocument.Open(File.ReadAllBytes(second)), [0]);
        File.WriteAllBytes(merged, editor.Build());

        var arrangement = MergePageArrangement.For([(first, 2), (second, null)]);
        arrangement.RemoveAt([0]);
        arrangement.MoveTo([1], 0);
        var plan = MergePageArrangement.Plan(arrangement.Pages, [(first, 2), (second, 1)])!;
        MergePageArrangement.Apply(merged, plan);

        Assert.Equal([(120, 0), (110, 0)], Pages(merged));
    }
}
