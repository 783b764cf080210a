using System.Globalization;
using System.Xml.Linq;
using KillerPDF.Services;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using Sharp = PdfSharp.Pdf;

namespace KillerPDF.Tests;

/// <summary>The document tools' reports, read off a made document and written in English.</summary>
public class DocumentReportsTests
{
    [Fact]
    public void PrintProductionLayersAndPortfolioReportAMadeDocument()
    {
        var builder = new PdfDocumentBuilder();
        // The content paints in the colour space /Spot, which is added to the page's resources
        // below.
        builder.AddPage(200, 100, "/Spot cs 1 scn 0 0 10 10 re f"u8.ToArray());
        var made = Sharp.IO.PdfReader.Open(new MemoryStream(builder.Build()), Sharp.IO.PdfDocumentOpenMode.Modify);
        var spaces = new Sharp.PdfDictionary(made);
        // In a PDF name, #20 is a space, so the report shows PANTONE 185 C.
        spaces.Elements["/Spot"] = new Sharp.PdfLiteral("[/Separation /PANTONE#20185#20C /DeviceCMYK << /FunctionType 2 /Domain [0 1] /C1 [0 1 1 0] /N 1 >>]");
        made.Pages[0].Elements.GetDictionary("/Resources")!.Elements["/ColorSpace"] = spaces;
        // Only TrimBox is set. The report falls back to the page's full 200 by 100 for BleedBox
        // and marks it inherited.
        made.Pages[0].Elements["/TrimBox"] = new Sharp.PdfLiteral("[10 10 190 90]");
        var layer = new Sharp.PdfDictionary(made);
        layer.Elements["/Type"] = new Sharp.PdfName("/OCG");
        layer.Elements["/Name"] = new Sharp.PdfString("Notes");
        made.Internals.AddObject(layer);
        var configuration = new Sharp.PdfDictionary(made);
        configuration.Elements["/Name"] = new Sharp.PdfString("Default");
        // The layer is listed under OFF in the default configuration, so the report shows it
        // hidden.
        configuration.Elements["/OFF"] = new Sharp.PdfArray(made, layer.Reference!);
        var properties = new Sharp.PdfDictionary(made);
        properties.Elements["/OCGs"] = new Sharp.PdfArray(made, layer.Reference!);
        properties.Elements["/D"] = configuration;
        made.Internals.Catalog.Elements["/OCProperties"] = properties;
        made.Internals.Catalog.Elements["/Collection"] = new Sharp.PdfLiteral("<< /View /T >>");
        var bytes = new MemoryStream();
        // The value false leaves the MemoryStream open so it can be read afterwards.
        made.Save(bytes, false);
        var document = PdfDocument.Open(bytes.ToArray());
        int number = layer.Reference!.ObjectNumber;
        // Strings are looked up by their x:Key, and a key missing from en-US.xaml throws.
        var english = XDocument.Load(Path.Combine(ResourceDictionaryTests.RepoRoot(), "KillerPDF", "Strings", "en-US.xaml")).Root!.Elements()
            .ToDictionary(e => (string)e.Attribute(XName.Get("Key", "http://schemas.microsoft.com/winfx/2006/xaml"))!, e => e.Value);
        string Loc(string key) => english[key];

        var print = LocalizedReports.PrintProduction(PdfPrintProductionReport.Read(document), Loc, CultureInfo.InvariantCulture).Split(Environment.NewLine);
        Assert.Contains("    TrimBox: left 10, bottom 10, right 190, top 90 (180 × 80 pt, set)", print);
        Assert.Contains("    BleedBox: left 0, bottom 0, right 200, top 100 (200 × 100 pt, inherited)", print);
        Assert.Contains("  Spot colorant PANTONE 185 C: pages 1", print);
        Assert.Equal(
            $"Layers: 1\n  Notes (object {number} 0): hidden, unlocked, print unspecified, export unspecified\nConfigurations: 1\n" +
            "  Default configuration “Default”, base state all on\n    Visible: none\n    Locked: none\n    Display order: none",
            LocalizedReports.Layers(PdfOptionalContentInfo.Read(document), Loc, CultureInfo.InvariantCulture).ReplaceLineEndings("\n"));
        Assert.StartsWith("View: tiles", LocalizedReports.Portfolio(PdfCollectionInfo.Read(document), Loc, CultureInfo.InvariantCulture));
    }
}
