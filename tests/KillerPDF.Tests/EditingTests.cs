using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Docnet.Core;
using Docnet.Core.Models;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Editing;
using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Security;
using KillerPdf.Engine.Writing;

namespace KillerPDF.Tests;

public class EditingTests
{
    /// <summary>A file with one empty page per size, each size a square of that many points.</summary>
    private static byte[] Squares(params int[] sizes)
    {
        var builder = new PdfDocumentBuilder();
        foreach (int size in sizes) builder.AddPage(size, size, new PdfContentStreamBuilder().Rectangle(0, 0, 10, 10).Fill());
        return builder.Build();
    }

    private static IEnumerable<(double Width, int Rotation)> Pages(byte[] pdf)
        => PdfPageInformation.Read(PdfDocument.Open(pdf)).Select(page => (page.Width, page.Rotation));

    [Fact]
    public void PagesInsertedRotatedRemovedAndReorderedLandWhereAsked()
    {
        var source = PdfDocument.Open(Squares(100, 200, 300));
        byte[] empty = new PdfDocumentBuilder().Build();
        // As the page split builds a part: imported into an empty file, rotated, thumbnails dropped.
        byte[] split = new PdfIncrementalPageEditor(PdfDocument.Open(empty)).InsertImportedPages(0, source, [2, 0])
            .SetRotation(0, -270).ClearPageThumbnail(1).InsertImportedPages(1, source, [1]).Build();
        // An incremental build keeps the empty file's bytes as its prefix.
        Assert.Equal(empty, split[..empty.Length]);
        Assert.Equal([(300, 90), (200, 0), (100, 0)], Pages(split));

        byte[] removed = PdfRewriter.RemovePages(PdfDocument.Open(split), [1]);
        Assert.Equal([(300, 90), (100, 0)], Pages(removed));
        Assert.Equal([(100, 0), (300, 90)], Pages(PdfRewriter.ReorderPages(PdfDocument.Open(removed), [1, 0])));
        // A reorder that names one page twice throws.
        Assert.Throws<ArgumentException>(() => PdfRewriter.ReorderPages(PdfDocument.Open(removed), [0, 0]));
    }

    [Fact]
    public void PicturesAreFoundWhereDrawnRenderedAloneAndTakenOutOfThePage()
    {
        var red = PdfImage.FromRgb(4, 2, [.. Enumerable.Repeat<byte[]>([255, 0, 0], 8).SelectMany(pixel => pixel)], System.IO.Compression.CompressionLevel.Fastest);
        double turn = Math.PI / 6;
        var builder = new PdfDocumentBuilder();
        builder.AddPage(400, 500, new PdfContentStreamBuilder().DrawImage(red, 100, 200, 80, 40)
            .SaveState().Transform(Math.Cos(turn), Math.Sin(turn), -Math.Sin(turn), Math.Cos(turn), 300, 300).DrawImage(red, 0, 0, 40, 20).RestoreState());
        var document = PdfDocument.Open(builder.Build());

        var pictures = PdfPagePictures.Find(document, 0);
        Assert.Equal(2, pictures.Count);
        // The bounds are the placement plus the drawn size: 100 + 80 and 200 + 40.
        Assert.Equal(new PdfContentBounds(100, 200, 180, 240), pictures[0].Bounds);
        Assert.Equal((4, 2, null), (pictures[0].PixelWidth, pictures[0].PixelHeight, pictures[0].Reason));
        Assert.Equal("NonAxisAlignedPlacement", pictures[1].Reason);
        Assert.Throws<InvalidOperationException>(() => PdfPagePictures.Render(document, pictures[1]));

        var alone = PdfPagePictures.Render(document, pictures[0]);
        Assert.Equal((4, 2), (alone.Width, alone.Height));
        // Pixel 5 starts at byte 20. A red pixel reads 0, 0, 255, 255, so the bytes run blue,
        // green, red, alpha.
        Assert.Equal([0, 0, 255, 255], alone.Pixels.Slice(4 * 5, 4).ToArray());
        // Taken out, the page draws the turned picture alone.
        Assert.Equal(["NonAxisAlignedPlacement"], PdfPagePictures.Find(PdfDocument.Open(PdfPagePictures.Remove(document, pictures[0])), 0).Select(picture => picture.Reason));

        // A soft mask in the graphics state is a dictionary: the picture stays, with its reason.
        var masked = new PdfDocumentBuilder();
        // The opacity call makes the graphics state /GS1, which gets an empty /SMask dictionary
        // below.
        masked.AddPage(400, 500, new PdfContentStreamBuilder().SetOpacity(1, 0.5).DrawImage(red, 100, 200, 80, 40));
        var sharp = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(masked.Build()), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        sharp.Pages[0].Resources.Elements.GetDictionary("/ExtGState")!.Elements.GetDictionary("/GS1")!.Elements["/SMask"] = new PdfSharp.Pdf.PdfDictionary(sharp);
        var output = new MemoryStream();
        sharp.Save(output);
        Assert.Equal("ComplexPageState", PdfPagePictures.Find(PdfDocument.Open(output.ToArray()), 0)[0].Reason);
    }

    [Fact]
    public void UpdateKeepsTheOriginalBytesAndAppendsAStreamSectionAfterAStream()
    {
        // Recovery appends a cross-reference stream, so the update must append one too.
        byte[] damaged = Squares(100);
        // The offset after startxref now points past the end.
        damaged[damaged.AsSpan().LastIndexOf("startxref"u8) + "startxref\n".Length] = (byte)'9';
        // Recovery rebuilds the cross-reference section because startxref no longer points at it.
        var document = PdfDocument.OpenWithCompatibilityRecovery(damaged);
        Assert.True(document.CrossReferences.TryGetTrailerValue(new PdfName("Root"u8), out var root));
        var catalog = (PdfDictionary)document.Resolve((PdfIndirectReference)root);
        var kids = (PdfArray)((PdfDictionary)document.Resolve((PdfIndirectReference)catalog[new PdfName("Pages"u8)]))[new PdfName("Kids"u8)];
        var page = (PdfIndirectReference)kids[0];
        var entries = ((PdfDictionary)document.Resolve(page)).Append(new(new PdfName("Rotate"u8), new PdfInteger(180)));
        byte[] updated = new PdfIncrementalUpdateBuilder(document).ReplaceObject(page.ObjectNumber, new PdfDictionary(entries)).Build();

        Assert.Equal(damaged, updated[..damaged.Length]);
        // The rebuilt section and the update's are both streams.
        string appended = Encoding.Latin1.GetString(updated, damaged.Length, updated.Length - damaged.Length);
        Assert.Equal(2, appended.Split("/Type /XRef").Length - 1);
        Assert.Equal([(100, 180)], Pages(updated));
    }

    [Fact]
    public void OverlayDrawsOnTheShownPageReadsBackItsEditingDataAndComesOff()
    {
        // A 200 by 100 page turned a quarter: shown 100 wide and 200 high.
        var builder = new PdfDocumentBuilder();
        builder.AddPage(200, 100, ReadOnlyMemory<byte>.Empty);
        byte[] page = new PdfIncrementalPageEditor(PdfDocument.Open(builder.Build())).SetRotation(0, 90).Build();
        byte[] data = Encoding.UTF8.GetBytes("{\"Version\":1}");
        // The drawing uses the shown page, 100 wide and 200 high, so a square at y 190 reaches its
        // top edge.
        var drawing = new PdfContentStreamBuilder().SetFillRgb(1, 0, 0).Rectangle(0, 190, 10, 10).Fill();
        byte[] overlaid = PdfEditablePageOverlayEditor.AppendMany(PdfDocument.Open(page), [new(0, 200, 100, drawing, data, "Ink", 90)]);
        Assert.Equal(page, overlaid[..page.Length]);

        // The red square sits at the shown top-left corner.
        using (var reader = DocLib.Instance.GetDocReader(overlaid, new PageDimensions(1.0)))
        using (var rendered = reader.GetPageReader(0))
        {
            Assert.Equal((100, 200), (rendered.GetPageWidth(), rendered.GetPageHeight()));
            byte[] pixels = rendered.GetImage();
            // This is pixel (2, 2) of the 100-wide render, read in blue, green, red order.
            int at = (2 * 100 + 2) * 4;
            Assert.Equal((0, 0, 255), (pixels[at], pixels[at + 1], pixels[at + 2]));
        }
        var document = PdfDocument.Open(overlaid);
        var overlay = Assert.Single(PdfEditablePageOverlayEditor.Read(document));
        Assert.Equal(0, overlay.PageIndex);
        Assert.Equal(data, overlay.EditingData.ToArray());
        byte[] removed = PdfEditablePageOverlayEditor.Remove(document, [overlay]);
        Assert.Empty(PdfEditablePageOverlayEditor.Read(PdfDocument.Open(removed)));
    }

    [Fact]
    public void PasswordProtectionKeepsThePermissionsReportsRepairsAndOpensInPdfium()
    {
        // The page names an object the file lacks; the rewrite holds null there and says so.
        var document = PdfDocument.Open(Squares(100));
        Assert.True(document.CrossReferences.TryGetTrailerValue(new PdfName("Root"u8), out var root));
        var catalog = (PdfDictionary)document.Resolve((PdfIndirectReference)root);
        // The catalog is the object that gets the dangling reference, so the repair names it with
        // the missing 999.
        int broken = ((PdfIndirectReference)root).ObjectNumber;
        byte[] source = new PdfIncrementalUpdateBuilder(document)
            .ReplaceObject(broken, new PdfDictionary(catalog.Append(new(new PdfName("Extra"u8), new PdfIndirectReference(999, 0))))).Build();

        var (bytes, repairs) = PdfProtection.EncryptWithPasswords(PdfDocument.Open(source), new PdfPasswordEncryptionOptions
        {
            UserPassword = "user",
            OwnerPassword = "owner",
            AllowLowQualityPrinting = true,
            AllowDocumentModification = true,
        });
        Assert.Equal(new PdfReferenceRepair(broken, 999), Assert.Single(repairs));
        var locked = PdfDocument.Open(bytes);
        // Opening alone does not decrypt; the password must be given first.
        Assert.False(locked.IsDecrypted);
        locked.Authenticate("user");
        var permissions = locked.DeclaredPermissions!;
        Assert.True(permissions.AllowLowQualityPrinting && permissions.AllowDocumentModification && permissions.DeclaresLimits);
        // Permissions that were not set in the options stay denied.
        Assert.False(permissions.AllowHighQualityPrinting || permissions.AllowContentCopying);
        using var reader = DocLib.Instance.GetDocReader(bytes, "user", new PageDimensions(1.0));
        Assert.Equal(1, reader.GetPageCount());
    }

    [Fact]
    public void CertificateProtectionOpensOnlyWithTheStoredKeyAndKeepsThePermissions()
    {
        using var ecdsa = ECDsa.Create();
        // An ECDSA key cannot receive the file key. An RSA certificate marked for key encipherment
        // can.
        using (var signingOnly = new CertificateRequest("CN=Signing only", ecdsa, HashAlgorithmName.SHA256).CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)))
            Assert.False(PdfProtection.CanEncryptForRecipient(signingOnly));
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=KillerPDF test recipient", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyEncipherment, false));
        using var made = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        Assert.True(PdfProtection.CanEncryptForRecipient(made));

        var (bytes, _) = PdfProtection.EncryptForRecipients(PdfDocument.Open(Squares(100)), new PdfCertificateEncryptionOptions
        {
            Recipients = [X509CertificateLoader.LoadCertificate(made.RawData)],
            AllowLowQualityPrinting = true,
            AllowHighQualityPrinting = true,
        });
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        // The key set is persisted so the document can find the private key in the CurrentUser
        // store. It is removed in the finally block.
        using var stored = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null, X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
        store.Add(stored);
        try
        {
            var document = PdfDocument.Open(bytes);
            Assert.True(document.IsEncrypted && document.IsDecrypted);
            var permissions = document.DeclaredPermissions!;
            Assert.True(permissions.AllowLowQualityPrinting && permissions.AllowHighQualityPrinting && permissions.DeclaresLimits);
            Assert.False(permissions.AllowContentCopying || permissions.AllowDocumentModification);
            Assert.Equal(100, PdfPageInformation.Read(document)[0].Width);
            // A sealed copy is encrypted for the same recipients.
            byte[] sealedCopy = PdfProtection.Seal(PdfDocument.Open(PdfRewriter.WritePlain(document)), document.CaptureEncryption()!);
            Assert.True(PdfDocument.Open(sealedCopy).IsDecrypted);
        }
        finally
        {
            store.Remove(stored);
        }
        var locked = PdfDocument.Open(bytes);
        Assert.True(locked.IsEncrypted && !locked.IsDecrypted);
        // Once the key has left the store, the file stays locked, and an empty password does not
        // open it.
        Assert.Throws<UnauthorizedAccessException>(() => locked.Authenticate(string.Empty));
    }

    [Theory]
    [InlineData("V5", "user")]
    [InlineData("V4UsingAES", "owner")]
    [InlineData("V2With128Bits", "owner")]
    [InlineData("V2With128Bits", "user")]
    public void SealedCopyOpensWithTheOriginalsPasswordsAndRights(string encryption, string password)
    {
        var made = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(Squares(100)), PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify);
        made.SecurityHandler.SetEncryption(Enum.Parse<PdfSharp.Pdf.Security.PdfDefaultEncryption>(encryption));
        made.SecuritySettings.UserPassword = "user";
        made.SecuritySettings.OwnerPassword = "owner";
        made.SecuritySettings.PermitExtractContent = false;
        var saved = new MemoryStream();
        made.Save(saved, false);
        // The original opens with either password, and the sealed copy must still answer to both.
        var original = PdfDocument.OpenWithCompatibilityRecovery(saved.ToArray(), password);

        byte[] sealedCopy = PdfProtection.Seal(PdfDocument.Open(PdfRewriter.WritePlain(original)), original.CaptureEncryption()!);
        var user = PdfDocument.OpenWithCompatibilityRecovery(sealedCopy, "user");
        Assert.Equal(PdfPasswordAuthenticationRole.User, user.PasswordAuthenticationRole);
        Assert.False(user.DeclaredPermissions!.AllowContentCopying);
        Assert.Equal(100, PdfPageInformation.Read(user)[0].Width);
        Assert.Equal(PdfPasswordAuthenticationRole.Owner, PdfDocument.OpenWithCompatibilityRecovery(sealedCopy, "owner").PasswordAuthenticationRole);
        // The content decrypts: the page's black square shows at its lower-left corner.
        using var reader = DocLib.Instance.GetDocReader(sealedCopy, "user", new PageDimensions(1.0));
        using var page = reader.GetPageReader(0);
        byte[] pixels = page.GetImage();
        // Pixel (2, 97) of a 100 by 100 render lies inside the 10-point square at the lower-left.
        // A first byte of 0 means black, and 255 is full alpha.
        int corner = (97 * 100 + 2) * 4;
        Assert.Equal((0, 255), (pixels[corner], pixels[corner + 3]));
    }
}
