using System.Text;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Objects;
using KillerPdf.Engine.Security;
using Sharp = PdfSharp.Pdf;

namespace KillerPDF.Tests;

public class PdfDocumentTests
{
    /// <summary>A PDFsharp document with one page per box entry (MediaBox, CropBox, Rotate).</summary>
    private static Sharp.PdfDocument Pages(params (double[] Media, double[]? Crop, int Rotate)[] pages)
    {
        var document = new Sharp.PdfDocument();
        foreach (var (media, crop, rotate) in pages)
        {
            var page = document.AddPage();
            page.Elements["/MediaBox"] = new Sharp.PdfRectangle(new PdfSharp.Drawing.XPoint(media[0], media[1]), new PdfSharp.Drawing.XPoint(media[2], media[3]));
            if (crop is not null)
                page.Elements["/CropBox"] = new Sharp.PdfRectangle(new PdfSharp.Drawing.XPoint(crop[0], crop[1]), new PdfSharp.Drawing.XPoint(crop[2], crop[3]));
            page.Elements["/Rotate"] = new Sharp.PdfInteger(rotate);
        }
        return document;
    }

    private static byte[] Save(Sharp.PdfDocument document)
    {
        var output = new MemoryStream();
        // Leaves the stream open after saving.
        document.Save(output, false);
        return output.ToArray();
    }

    [Fact]
    public void EncryptedFileOpensOnlyWithItsPasswordAndReportsItsPermissions()
    {
        var made = Pages(([0, 0, 300, 400], null, 0));
        made.SecuritySettings.UserPassword = "user";
        made.SecuritySettings.OwnerPassword = "owner";
        made.SecuritySettings.PermitPrint = false;
        made.SecuritySettings.PermitExtractContent = false;
        byte[] bytes = Save(made);
        // Detects the /Encrypt entry from the raw bytes, without opening the document.
        Assert.True(PdfSecurityIndicators.NamesEncryption(new MemoryStream(bytes)));

        // Opening without a password succeeds. Page content and permissions stay unavailable until
        // authentication.
        var locked = PdfDocument.OpenWithCompatibilityRecovery(new MemoryStream(bytes));
        Assert.True(locked.IsEncrypted);
        Assert.False(locked.IsDecrypted || locked.CanReadPageContent);
        Assert.Equal(PdfPasswordAuthenticationRole.None, locked.PasswordAuthenticationRole);
        Assert.Null(locked.DeclaredPermissions);
        Assert.Throws<InvalidOperationException>(() => PdfPageInformation.Read(locked));
        Assert.Throws<UnauthorizedAccessException>(() => locked.Authenticate("wrong"));
        // An empty password is refused because this file's user password is not empty.
        Assert.Throws<UnauthorizedAccessException>(() => locked.Authenticate(string.Empty));

        locked.Authenticate("user");
        Assert.True(locked.IsDecrypted && locked.CanReadPageContent);
        Assert.Equal(PdfPasswordAuthenticationRole.User, locked.PasswordAuthenticationRole);
        var permissions = locked.DeclaredPermissions!;
        // PermitPrint false clears both printing levels, and PermitExtractContent false clears
        // copying. Modification was not restricted.
        Assert.False(permissions.AllowLowQualityPrinting || permissions.AllowHighQualityPrinting || permissions.AllowContentCopying);
        Assert.True(permissions.AllowDocumentModification && permissions.DeclaresLimits);
        Assert.Equal(300, PdfPageInformation.Read(locked)[0].Width);
        Assert.NotNull(locked.CaptureEncryption());

        var owner = PdfDocument.OpenWithCompatibilityRecovery(bytes, "owner");
        Assert.Equal(PdfPasswordAuthenticationRole.Owner, owner.PasswordAuthenticationRole);
        Assert.Throws<UnauthorizedAccessException>(() => PdfDocument.OpenWithCompatibilityRecovery(bytes, "wrong"));

        // An empty user password opens on its own, as a user.
        var open = Pages(([0, 0, 300, 400], null, 0));
        open.SecuritySettings.UserPassword = string.Empty;
        open.SecuritySettings.OwnerPassword = "owner";
        var unlocked = PdfDocument.Open(Save(open));
        Assert.True(unlocked.IsEncrypted && unlocked.IsDecrypted);
        Assert.Equal(PdfPasswordAuthenticationRole.User, unlocked.PasswordAuthenticationRole);
        // No permission was cleared, so no limits are declared.
        Assert.False(unlocked.DeclaredPermissions!.DeclaresLimits);

        byte[] plain = Save(Pages(([0, 0, 300, 400], null, 0)));
        Assert.False(PdfSecurityIndicators.NamesEncryption(new MemoryStream(plain)));
        var document = PdfDocument.Open(plain);
        Assert.False(document.IsEncrypted);
        Assert.True(document.IsDecrypted);
        Assert.True(document.CanReadPageContent);
        Assert.Null(document.CaptureEncryption());
    }

    [Fact]
    public void PagesReportTheirVisibleBoxUserUnitAndRotation()
    {
        // Page 0: the crop clipped to the media is 612-10 = 602 wide and 500-20 = 480 high, and
        // -90 becomes 270. Page 1: the crop lies outside the media and is kept as 100 by 50, and
        // 450 becomes 90. Page 2: the reversed media corners normalise to left 10, bottom 20, 40
        // by 40.
        var made = Pages(
            ([0, 0, 612, 792], [10, 20, 700, 500], -90),
            ([0, 0, 200, 300], [400, 400, 500, 450], 450),
            ([50, 60, 10, 20], null, 180));
        // Only the first page carries a UserUnit.
        made.Pages[0].Elements["/UserUnit"] = new Sharp.PdfReal(2.5);
        var document = PdfDocument.Open(Save(made));

        var pages = PdfPageInformation.Read(document);
        Assert.Equal(3, pages.Count);
        // The CropBox is clipped to the MediaBox; a CropBox outside it stands alone.
        Assert.Equal(new PdfPageInformation { Left = 10, Bottom = 20, Width = 602, Height = 480, UserUnit = 2.5, Rotation = 270 }, pages[0]);
        Assert.Equal(new PdfPageInformation { Left = 400, Bottom = 400, Width = 100, Height = 50, Rotation = 90 }, pages[1]);
        Assert.Equal(new PdfPageInformation { Left = 10, Bottom = 20, Width = 40, Height = 40, Rotation = 180 }, pages[2]);

        var boxes = PdfPageBoxInformation.Read(document);
        // The box reader returns the CropBox as written, not clipped to the MediaBox.
        Assert.Equal(new PdfPageBoxBounds(10, 20, 700, 500), boxes[0].CropBox);
        Assert.Equal(boxes[2].MediaBox, boxes[2].CropBox);
    }

    [Fact]
    public void BrokenCrossReferenceTableIsRebuiltByRecoveryOnly()
    {
        var made = Pages(([0, 0, 300, 400], null, 0), ([0, 0, 500, 600], null, 0));
        var chapter = made.Outlines.Add("Chapter", made.Pages[0], true);
        chapter.Outlines.Add("Section \u2013 two", made.Pages[1]);
        // A positive /Count marks the outline item as open.
        chapter.Elements["/Count"] = new Sharp.PdfInteger(1);
        byte[] bytes = Save(made);
        // Every offset in the table now points seven bytes past its object.
        string text = Encoding.Latin1.GetString(bytes);
        // Only the last table is shifted. The pattern matches in-use entries of generation 0; free
        // entries stay as they were.
        int table = text.LastIndexOf("\nxref", StringComparison.Ordinal);
        string broken = text[..table] + System.Text.RegularExpressions.Regex.Replace(text[table..], @"(\d{10}) 00000 n",
            match => $"{long.Parse(match.Groups[1].Value) + 7:D10} 00000 n");
        bytes = Encoding.Latin1.GetBytes(broken);

        // Strict opening refuses the wrong offsets. Only recovery finds the objects again.
        Assert.Throws<InvalidDataException>(() => PdfDocument.Open(bytes));
        var document = PdfDocument.OpenWithCompatibilityRecovery(bytes.AsMemory());
        Assert.Equal([300.0, 500.0], PdfPageInformation.Read(document).Select(page => page.Width));
        Assert.True(document.CrossReferences.TryGetTrailerValue(new PdfName("Root"u8), out var root));
        Assert.IsType<PdfDictionary>(document.Resolve((PdfIndirectReference)root));

        var bookmark = Assert.Single(PdfBookmarkReader.Read(document));
        Assert.Equal(("Chapter", 0, true), (bookmark.Title, bookmark.PageIndex, bookmark.IsOpen));
        var child = Assert.Single(bookmark.Children);
        Assert.Equal(("Section \u2013 two", 1), (child.Title, child.PageIndex));
        // The child's object number and generation must resolve through the rebuilt table.
        Assert.IsType<PdfDictionary>(document.Resolve(new PdfIndirectReference(child.ObjectNumber, child.Generation)));
    }

    [Fact]
    public void ResolveShowsAnAnnotationAsTheFileHoldsIt()
    {
        var made = Pages(([0, 0, 300, 400], null, 0));
        var appearance = new Sharp.PdfDictionary(made);
        appearance.CreateStream([1, 2, 3]);
        made.Internals.AddObject(appearance);
        var payload = new Sharp.PdfDictionary();
        payload.Elements["/V"] = new Sharp.PdfInteger(2);
        // The é has to come back as a single Latin-1 byte, as read below.
        payload.Elements["/Data"] = new Sharp.PdfString("{\"k\":\"\u00e9\"}");
        var annotation = new Sharp.PdfDictionary(made);
        annotation.Elements["/Subtype"] = new Sharp.PdfName("/FreeText");
        annotation.Elements["/Rect"] = new Sharp.PdfArray(made, new Sharp.PdfInteger(1), new Sharp.PdfReal(4.5));
        annotation.Elements["/F"] = new Sharp.PdfBoolean(true);
        annotation.Elements["/KillerPDFOverlay"] = payload;
        annotation.Elements["/AP"] = appearance.Reference;
        made.Internals.AddObject(annotation);
        made.Pages[0].Elements["/Annots"] = new Sharp.PdfArray(made, annotation.Reference!);
        var document = PdfDocument.Open(Save(made));

        var page = (PdfDictionary)document.Resolve(PdfDocumentPageReference(document));
        var reference = (PdfIndirectReference)((PdfArray)page[new PdfName("Annots"u8)])[0];
        var resolved = Assert.IsType<PdfDictionary>(document.Resolve(reference.ObjectNumber));
        Assert.Equal("FreeText", ((PdfName)resolved[new PdfName("Subtype"u8)]).ValueAsLatin1());
        var rect = (PdfArray)resolved[new PdfName("Rect"u8)];
        Assert.Equal((1L, 4.5), (((PdfInteger)rect[0]).Value, ((PdfReal)rect[1]).Value));
        Assert.True(((PdfBoolean)resolved[new PdfName("F"u8)]).Value);
        var overlay = (PdfDictionary)resolved[new PdfName("KillerPDFOverlay"u8)];
        // Only /V and /Data, with nothing added on reading.
        Assert.Equal(2, overlay.Count);
        Assert.Equal("{\"k\":\"\u00e9\"}", Encoding.Latin1.GetString(((PdfString)overlay[new PdfName("Data"u8)]).Bytes.Span));
        var stream = Assert.IsType<PdfStream>(document.Resolve((PdfIndirectReference)resolved[new PdfName("AP"u8)]));
        // EncodedData holds the stream bytes exactly as stored. No filter was set.
        Assert.Equal([1, 2, 3], stream.EncodedData.ToArray());
        // An unknown object number resolves to null instead of throwing. So does a known number
        // with a different generation.
        Assert.IsType<PdfNull>(document.Resolve(999));
        Assert.IsType<PdfNull>(document.Resolve(new PdfIndirectReference(reference.ObjectNumber, 7)));
    }

    /// <summary>
    /// Follows trailer /Root, then /Pages, then the first /Kids entry. This assumes the first kid
    /// is a page.
    /// </summary>
    private static PdfIndirectReference PdfDocumentPageReference(PdfDocument document)
    {
        document.CrossReferences.TryGetTrailerValue(new PdfName("Root"u8), out var root);
        var catalog = (PdfDictionary)document.Resolve((PdfIndirectReference)root!);
        var pages = (PdfDictionary)document.Resolve((PdfIndirectReference)catalog[new PdfName("Pages"u8)]);
        return (PdfIndirectReference)((PdfArray)pages[new PdfName("Kids"u8)])[0];
    }
}
