using System.IO.Compression;
using Docnet.Core;
using Docnet.Core.Models;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Fonts;
using PdfSharp.Pdf.IO;

namespace KillerPDF.Tests;

public class AuthoringTests
{
    /// <summary>
    /// This fixed path needs DejaVu Sans installed where the tests run.
    /// </summary>
    private static readonly byte[] DejaVu = File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");

    [Fact]
    public void BuiltPageKeepsEmbeddedTextSearchableAndPlacesTheImage()
    {
        var font = TrueTypeFont.Load(DejaVu);
        // The second pixel's alpha of 128 is why the placed image must carry an /SMask.
        var image = PdfImage.FromRgba(2, 1, [255, 0, 0, 255, 0, 0, 255, 128], CompressionLevel.Fastest);
        var content = new PdfContentStreamBuilder()
            .BeginText().SetFont(font, 12).SetTextMatrix(1, 0, 0, 1, 72, 700).ShowUnicodeText("Hello Ωμέγα").EndText()
            .DrawImage(image, 72, 600, 40, 20);
        var builder = new PdfDocumentBuilder();
        builder.AddPage(612, 792, content);
        byte[] pdf = builder.Build();

        // Only text is read, so the render size is kept minimal.
        using (var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1, 1)))
        using (var page = reader.GetPageReader(0))
            Assert.Equal("Hello Ωμέγα", page.GetText().Trim());
        var resources = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import).Pages[0].Resources.Elements;
        // The test relies on the builder naming its first image /Im1.
        var placed = resources.GetDictionary("/XObject")!.Elements.GetDictionary("/Im1")!;
        Assert.Equal("/Image", placed.Elements.GetName("/Subtype"));
        Assert.True(placed.Elements.ContainsKey("/SMask"));

        // An empty builder still gives a file that opens, for editors that import pages into it.
        Assert.Equal(0, PdfReader.Open(new MemoryStream(new PdfDocumentBuilder().Build()), PdfDocumentOpenMode.Import).PageCount);
    }

    [Fact]
    public void FontGivesGlyphsAdvancesAndEmbeddingPermission()
    {
        var font = TrueTypeFont.Load(DejaVu);
        int a = font.GetGlyphId('A');
        Assert.NotEqual(0, a);
        // A code point the font lacks maps to glyph 0.
        Assert.Equal(0, font.GetGlyphId(0x10FFFD));
        // These loose bounds check the units, not one exact advance.
        Assert.InRange(font.GetPdfAdvanceWidth(a), 600, 750);
        Assert.True(font.EmbeddingAllowed);

        // fsType 2 alone (restricted license) forbids embedding.
        byte[] restricted = (byte[])DejaVu.Clone();
        // fsType is the big-endian 16-bit value at offset 8 of the OS/2 table.
        int os2 = TableOffset(restricted, "OS/2");
        restricted[os2 + 8] = 0;
        restricted[os2 + 9] = 2;
        Assert.False(TrueTypeFont.Load(restricted).EmbeddingAllowed);
        // Sixty-four zero bytes are not a font and must be rejected.
        Assert.Throws<FormatException>(() => TrueTypeFont.Load(new byte[64]));
    }

    [Fact]
    public void PresetEditsReturnNewCollectionsThatRoundTripThroughJson()
    {
        var style = new PdfTextFieldAppearanceStyle(new PdfRgbColor(0, 0, 1), PdfFormFieldBorderStyle.Dashed, 1, null, new PdfRgbColor(1, 1, 1));
        var start = new PdfTextFieldPresetCollection([new("Name", 200, 20, 0, style), new("Date", 80, 20, 10, style)]);
        // Zip is added last, then moved first. Rename and Remove match names regardless of case.
        var edited = start.Add(start.Presets[0] with { Name = "Zip" }).Move(2, 0).Rename("name", "Full name").Remove("DATE");

        // The original collection is left unchanged by every edit.
        Assert.Equal(["Name", "Date"], start.Presets.Select(p => p.Name));
        Assert.Equal(["Zip", "Full name"], edited.Presets.Select(p => p.Name));
        var read = PdfTextFieldPresetCollection.FromJson(edited.ToJson(true));
        Assert.Equal(edited.Presets, read.Presets);
        // Replace also matches regardless of case.
        Assert.Equal(12, read.Replace("zip", edited.Presets[0] with { FontSize = 12 }).Presets[0].FontSize);
    }

    private static int TableOffset(byte[] font, string tag)
    {
        // The table directory starts at byte 12, in 16-byte records: tag, checksum, big-endian
        // offset, length.
        for (int entry = 12; ; entry += 16)
            if (System.Text.Encoding.ASCII.GetString(font, entry, 4) == tag)
                return (font[entry + 8] << 24) | (font[entry + 9] << 16) | (font[entry + 10] << 8) | font[entry + 11];
    }
}
