using System.Globalization;
using System.Reflection;
using KillerPDF.Services;
using KillerPdf.Engine.Authoring;
using Sharp = PdfSharp.Pdf;

namespace KillerPDF.Tests;

public class PreviewHandlerTests
{
    /// <summary>A 200 by 100 point page, red on its left half, and a 100 by 300 page turned a quarter.</summary>
    private static byte[] TwoPages()
    {
        var builder = new PdfDocumentBuilder();
        builder.AddPage(200, 100, new PdfContentStreamBuilder().SetFillRgb(1, 0, 0).Rectangle(0, 0, 100, 100).Fill());
        builder.AddPage(100, 300, new PdfContentStreamBuilder());
        var made = Sharp.IO.PdfReader.Open(new MemoryStream(builder.Build()), Sharp.IO.PdfDocumentOpenMode.Modify);
        made.Pages[1].Elements["/Rotate"] = new Sharp.PdfInteger(90);
        var output = new MemoryStream();
        made.Save(output, false);
        return output.ToArray();
    }

    [Fact]
    public void MadePdfPagesRenderCompleteAtTheAskedSize()
    {
        var renderer = PdfPreviewRenderer.Open(TwoPages());
        Assert.False(renderer.Failed || renderer.IsProtected);
        // The turned page is laid out as it is seen: wider than tall.
        Assert.Equal([(200.0, 100.0), (300.0, 100.0)], renderer.Pages);
        var (frame, complete) = renderer.Render(0, 300, 150, default);
        Assert.True(complete);
        Assert.Equal((300, 150), (frame.Width, frame.Height));
        Assert.Equal(new byte[] { 0, 0, 255, 255 }, frame.Pixels.Slice((75 * 300 + 50) * 4, 4).ToArray());
    }

    [Fact]
    public void ProtectedFileReportsProtectedAndUnreadableBytesReportFailed()
    {
        var made = Sharp.IO.PdfReader.Open(new MemoryStream(TwoPages()), Sharp.IO.PdfDocumentOpenMode.Modify);
        made.SecuritySettings.UserPassword = "user";
        var locked = new MemoryStream();
        made.Save(locked, false);
        var renderer = PdfPreviewRenderer.Open(locked.ToArray());
        Assert.True(renderer.IsProtected);
        Assert.False(renderer.Failed);

        // No bytes (the handler hands over none past 512 MiB), bytes that are no PDF, and a PDF cut short.
        foreach (var damaged in new[] { [], "not a PDF at all"u8.ToArray(), TwoPages()[..40] })
        {
            var opened = PdfPreviewRenderer.Open(damaged);
            Assert.True(opened.Failed);
            Assert.False(opened.IsProtected);
        }
    }

    [Fact]
    public void StringsFallBackByScriptRegionAndLanguage()
    {
        // PreviewStrings lives in a WPF file; only its culture lookup, which needs no WPF, is called.
        var resolve = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "KillerPDF.PreviewHandler.dll"))
            .GetType("KillerPDF.PreviewHandler.PreviewStrings", throwOnError: true)!
            .GetMethod("Resolve", BindingFlags.Static | BindingFlags.NonPublic)!;
        string Resolve(string name) => (string)resolve.Invoke(null, [CultureInfo.GetCultureInfo(name)])!;
        Assert.Equal("de-DE", Resolve("de-AT"));
        Assert.Equal("es", Resolve("es-MX"));
        Assert.Equal("en-US", Resolve("fi-FI"));
        Assert.Equal("en-US", Resolve(""));
        Assert.Equal("zh-TW", Resolve("zh-Hant-SG"));
        Assert.Equal("zh-TW", Resolve("zh-HK"));
        Assert.Equal("zh-CN", Resolve("zh-SG"));
    }
}
