using System.Buffers.Binary;
using System.Text;
using KillerPDF.Services;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.ColorManagement;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Rendering;
using Sharp = PdfSharp.Pdf;

namespace KillerPDF.Tests;

/// <summary>
/// Tests of page rendering, bitmap turning and inversion, proof presets and separation plates.
/// </summary>
public class RenderingTests
{
    /// <summary>A 200 by 100 point page, red on its left half.</summary>
    private static byte[] RedLeftHalf()
    {
        var builder = new PdfDocumentBuilder();
        builder.AddPage(200, 100, new PdfContentStreamBuilder().SetFillRgb(1, 0, 0).Rectangle(0, 0, 100, 100).Fill());
        return builder.Build();
    }

    /// <summary>
    /// Reads 4 bytes per pixel with rows packed edge to edge. For example, pixel (100, 100) of a
    /// 401-wide frame starts at (100 * 401 + 100) * 4 = 160,800.
    /// </summary>
    private static byte[] Pixel(PdfRenderedFrame frame, int x, int y) => frame.Pixels.Slice((y * frame.Width + x) * 4, 4).ToArray();

    [Fact]
    public void MadePageRendersAtTheAskedSizeWithItsColourWhereDrawn()
    {
        var renderer = new PdfPageRenderer(PdfDocument.Open(RedLeftHalf()));
        // 401 by 199 is not the page's exact aspect, so PDFium's own size is stretched to it.
        var frame = renderer.Render(0, new PdfRenderOptions(401, 199, false, true, true, 536_870_912L));
        Assert.Equal((401, 199), (frame.Width, frame.Height));
        // Red reads as 0, 0, 255 because the bytes come blue first. The 200-point page spans 401
        // pixels, so x 100 falls in the red half and x 300 in the white half.
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(frame, 100, 100));
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(frame, 300, 100));
        Assert.Empty(frame.Diagnostics);

        var clear = renderer.Render(0, new PdfRenderOptions(40, 20, TransparentBackground: true));
        // With a transparent background the unpainted half is all zero, alpha included.
        Assert.Equal(new byte[] { 0, 0, 0, 0 }, Pixel(clear, 30, 10));
        // The linear frame keeps sRGB red at full strength and the clear paper clear.
        Half[] linear = clear.ToPremultipliedLinearHalfRgba(1, 1 << 20, default);
        // Pixel (5, 10) of the 40-wide frame starts at element (10 * 40 + 5) * 4 = 1620, with four
        // Half values per pixel.
        Assert.Equal([(Half)1, (Half)0, (Half)0, (Half)1], linear.Skip((10 * 40 + 5) * 4).Take(4));
        // Element 3 of pixel (30, 10) is its alpha.
        Assert.Equal((Half)0, linear[(10 * 40 + 30) * 4 + 3]);

        // A proof request makes Render throw instead of drawing.
        Assert.Throws<NotSupportedException>(() => renderer.Render(0, new PdfRenderOptions(40, 20) { Proof = new(true, null, null, false) }));
        Assert.Throws<ArgumentOutOfRangeException>(() => renderer.Render(0, new PdfRenderOptions(400, 200, false, true, true, 1000)));
        // The document has one page, so index 1 is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => renderer.Render(1, new PdfRenderOptions(40, 20)));
    }

    [Fact]
    public void ShownBitmapTurnsClockwiseWithThePageAndDarkModeKeepsItsPictures()
    {
        // 3 by 2 pixels whose blue bytes number them: 0 1 2 over 3 4 5.
        byte[] pixels = [.. Enumerable.Range(0, 6).SelectMany(blue => new byte[] { (byte)blue, 10, 20, 255 })];
        static int[] Blues(byte[] bgra) => [.. bgra.Where((_, index) => index % 4 == 0).Select(blue => (int)blue)];
        // 450 gives the same result as 90, so the turn is taken modulo 360, and -90 turns the
        // other way. For 90 the bottom row 3 4 5 becomes the left column, giving rows 3 0, 4 1, 5
        // 2.
        foreach (var (rotation, size, order) in new[] { (90, (2, 3), new[] { 3, 0, 4, 1, 5, 2 }), (450, (2, 3), [3, 0, 4, 1, 5, 2]),
            (180, (3, 2), [5, 4, 3, 2, 1, 0]), (-90, (2, 3), [2, 5, 1, 4, 0, 3]) })
        {
            var (turned, width, height) = BitmapHelpers.RotateBitmap(pixels, 3, 2, rotation);
            Assert.Equal(size, (width, height));
            Assert.Equal(order, Blues(turned));
        }
        // A whole turn returns the same array, not a copy.
        Assert.Same(pixels, BitmapHelpers.RotateBitmap(pixels, 3, 2, 360).Pixels);

        // A kept area widens to whole pixels: 0.3..0.4 of three is 0.9..1.2, so the first two stay. Alpha stays.
        BitmapHelpers.InvertBgraInPlaceExcept(pixels, 3, 2, [new(0.3, 0.2, 0.4, 0.4)]);
        // The second row lies outside the kept area, so 3, 4 and 5 invert to 252, 251 and 250.
        Assert.Equal([0, 1, 253, 252, 251, 250], Blues(pixels));
        // Pixel 2 inverts every colour byte: 255 minus 2, 10 and 20 gives 253, 245 and 235.
        Assert.Equal(new byte[] { 253, 245, 235, 255 }, pixels[8..12]);
    }

    [Fact]
    public void PasswordProtectedFileRendersAfterAuthentication()
    {
        var made = Sharp.IO.PdfReader.Open(new MemoryStream(RedLeftHalf()), Sharp.IO.PdfDocumentOpenMode.Modify);
        made.SecuritySettings.UserPassword = "user";
        made.SecuritySettings.OwnerPassword = "owner";
        var bytes = new MemoryStream();
        made.Save(bytes, false);

        var document = PdfDocument.OpenWithCompatibilityRecovery(bytes.ToArray());
        var renderer = new PdfPageRenderer(document);
        // Opening needs no password, but rendering does until Authenticate succeeds.
        Assert.Throws<InvalidOperationException>(() => renderer.Render(0, new PdfRenderOptions(40, 20)));
        document.Authenticate("user");
        var frame = renderer.Render(0, new PdfRenderOptions(40, 20));
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, Pixel(frame, 10, 10));
        Assert.Empty(frame.Diagnostics);
    }

    [Fact]
    public void ProofPresetRoundTripsThroughJsonAndResolvesAgainstItsProfile()
    {
        // The smallest ICC profile: a 128-byte header and an empty tag table, with padding after it.
        var icc = new byte[140];
        // ICC sizes are big-endian. 132 is the 128-byte header plus the 4-byte tag count, so the
        // last 8 bytes lie outside the profile.
        BinaryPrimitives.WriteUInt32BigEndian(icc, 132);
        icc[8] = 4;
        // Device class, data colour space and connection space sit at offsets 12, 16 and 20 of the
        // header.
        Encoding.ASCII.GetBytes("prtrCMYKLab ").CopyTo(icc, 12);
        // Load checks this signature; spoiling it below makes Load throw.
        Encoding.ASCII.GetBytes("acsp").CopyTo(icc, 36);
        var profile = PdfColorProfile.Load(icc);
        Assert.Equal("CMYK", profile.DeviceColorSpaceSignature);
        // The hash covers only the declared 132 bytes, so padding past the size does not change
        // it.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(icc.AsSpan(0, 132))), profile.ContentSha256);
        Assert.NotNull(new PdfRenderOptions(1, 1) { WorkingCmykProfile = profile }.WorkingCmykProfile);

        var settings = new PdfDocumentProofSettings(true, profile, "Perceptual", true);
        var preset = PdfProofPreset.FromJson(PdfProofPreset.Capture("Coated press", settings).ToJson(indented: true));
        Assert.Equal("Coated press", preset.Name);
        Assert.Equal(profile.ContentSha256, preset.PrinterProfileSha256);
        // Resolving against the same profile gives back the captured settings unchanged.
        Assert.Equal(settings, preset.ResolveProfile(profile));
        // A missing profile keeps the rest of the settings.
        Assert.Equal(settings with { PrinterProfile = null }, preset.ResolveProfile(null));
        // A preset holding only a version and a name is rejected.
        Assert.Throws<FormatException>(() => PdfProofPreset.FromJson("{\"version\":1,\"name\":\"x\"}"));

        icc[36] = (byte)'x';
        Assert.Throws<FormatException>(() => PdfColorProfile.Load(icc));
        icc[36] = (byte)'a';
        Encoding.ASCII.GetBytes("RGB ").CopyTo(icc, 16);
        // An RGB profile cannot serve as the working CMYK profile.
        Assert.Throws<ArgumentException>(() => new PdfRenderOptions(1, 1) { WorkingCmykProfile = PdfColorProfile.Load(icc) });
    }

    [Fact]
    public void SeparationPreviewListsTheProcessAndSpotPlatesAMadePageUses()
    {
        var builder = new PdfDocumentBuilder();
        // Page 0 paints a DeviceCMYK black square at x 0..10 and the Spot colour at x 20..30. Page
        // 1 paints RGB red only.
        builder.AddPage(40, 20, "0 0 0 1 k 0 0 10 20 re f /Spot cs 1 scn 20 0 10 20 re f"u8.ToArray());
        builder.AddPage(40, 20, "1 0 0 rg 0 0 10 20 re f"u8.ToArray());
        var made = Sharp.IO.PdfReader.Open(new MemoryStream(builder.Build()), Sharp.IO.PdfDocumentOpenMode.Modify);
        var tint = new Sharp.PdfDictionary(made);
        tint.Elements["/FunctionType"] = new Sharp.PdfInteger(2);
        tint.Elements["/Domain"] = new Sharp.PdfLiteral("[0 1]");
        tint.Elements["/C1"] = new Sharp.PdfLiteral("[0 1 1 0]");
        tint.Elements["/N"] = new Sharp.PdfInteger(1);
        var spaces = new Sharp.PdfDictionary(made);
        // The tint function maps full tint 1 to CMYK 0 1 1 0.
        spaces.Elements["/Spot"] = new Sharp.PdfArray(made, new Sharp.PdfName("/Separation"), new Sharp.PdfName("/PANTONE 185 C"), new Sharp.PdfName("/DeviceCMYK"), tint);
        // The builder takes only content, so the Separation space is added to page 0's resources
        // afterwards.
        made.Pages[0].Elements.GetDictionary("/Resources")!.Elements["/ColorSpace"] = spaces;
        var bytes = new MemoryStream();
        made.Save(bytes, false);
        var document = PdfDocument.Open(bytes.ToArray());

        var preview = PdfSeparationPreview.Read(document);
        // Process plates come before the spot plate. RGB red on page 1 lands on Magenta and
        // Yellow, and nothing uses Cyan.
        Assert.Equal(["Magenta", "Yellow", "Black", "PANTONE 185 C"], preview.Plates.Select(plate => plate.Name));
        Assert.Equal([true, true, true, false], preview.Plates.Select(plate => plate.IsProcess));
        Assert.Equal([[1], [1], [0], [0]], preview.Plates.Select(plate => plate.PageIndexes));
        Assert.Equal(["Black", "PANTONE 185 C"], preview.Pages[0].PlateNames);

        // The spot plate is dark where the spot was painted and blank under the black square.
        var plate = new PdfPageRenderer(document).RenderPlate(0, "PANTONE 185 C", new PdfRenderOptions(40, 20));
        Assert.True(Pixel(plate, 25, 10)[0] < 16);
        Assert.Equal(new byte[] { 255, 255, 255, 255 }, Pixel(plate, 5, 10));
    }
}
