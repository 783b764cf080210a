using System.Globalization;
using System.IO.Compression;
using Docnet.Core;
using Docnet.Core.Models;
using KillerPDF.Services;

namespace KillerPDF.Tests;

public class OfficeConversionTests
{
    /// <summary>
    /// Namespace of a package's .rels parts.
    /// </summary>
    private const string Relationships = "http://schemas.openxmlformats.org/package/2006/relationships";
    /// <summary>
    /// Prefix that Rels appends each short relationship type to, so "styles" becomes
    /// ".../relationships/styles".
    /// </summary>
    private const string OfficeDocument = "http://schemas.openxmlformats.org/officeDocument/2006/relationships/";

    /// <summary>The theme names DejaVu (installed for the tests) as the body font, the way a real theme names Calibri.</summary>
    private const string Theme =
        "<a:theme xmlns:a=\"http://schemas.openxmlformats.org/drawingml/2006/main\"><a:themeElements>" +
        "<a:clrScheme name=\"c\"><a:dk1><a:sysClr val=\"windowText\" lastClr=\"000000\"/></a:dk1><a:lt1><a:srgbClr val=\"FFFFFF\"/></a:lt1></a:clrScheme>" +
        "<a:fontScheme name=\"f\"><a:majorFont><a:latin typeface=\"DejaVu Serif\"/></a:majorFont><a:minorFont><a:latin typeface=\"DejaVu Sans\"/></a:minorFont></a:fontScheme>" +
        "</a:themeElements></a:theme>";

    private static string Rels(params (string Id, string Type, string Target)[] items) =>
        $"<Relationships xmlns=\"{Relationships}\">" +
        string.Concat(items.Select(item => $"<Relationship Id=\"{item.Id}\" Type=\"{OfficeDocument}{item.Type}\" Target=\"{item.Target}\"/>")) +
        "</Relationships>";

    /// <summary>
    /// Writes each part as a zip entry in a fresh temporary directory. The caller deletes that
    /// directory. No [Content_Types].xml part is written.
    /// </summary>
    private static string Package(string extension, params (string Path, string Xml)[] parts)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("kpdf-office").FullName, "file" + extension);
        // The archive is disposed as the method returns, so the zip is complete before its path is
        // used.
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, xml) in parts)
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                writer.Write(xml);
        return path;
    }

    /// <summary>
    /// Reads the text of the first page only.
    /// </summary>
    private static string Text(byte[] pdf)
    {
        using var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1, 1));
        using var page = reader.GetPageReader(0);
        return page.GetText();
    }

    [Fact]
    public void WordDocumentConvertsWithItsTextInTheThemeFont()
    {
        const string w = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        var path = Package(".docx",
            ("_rels/.rels", Rels(("r1", "officeDocument", "word/document.xml"))),
            ("word/_rels/document.xml.rels", Rels(("r1", "styles", "styles.xml"), ("r2", "theme", "theme/theme1.xml"))),
            ("word/theme/theme1.xml", Theme),
            ("word/styles.xml", $"<w:styles xmlns:w=\"{w}\"><w:docDefaults><w:rPrDefault><w:rPr><w:rFonts w:asciiTheme=\"minorHAnsi\"/><w:sz w:val=\"24\"/></w:rPr></w:rPrDefault></w:docDefaults></w:styles>"),
            ("word/document.xml", $"<w:document xmlns:w=\"{w}\"><w:body><w:p><w:r><w:t>Quarterly report</w:t></w:r></w:p>" +
                "<w:p><w:r><w:rPr><w:b/></w:rPr><w:t>Sales rose 12%</w:t></w:r></w:p></w:body></w:document>"));
        try
        {
            string text = Text(OfficeConversion.ToPdf(path));
            Assert.Contains("Quarterly report", text);
            Assert.Contains("Sales rose 12%", text);
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }

        // A character outside the BMP that is wider than the line stands alone on it.
        path = Package(".docx",
            ("_rels/.rels", Rels(("r1", "officeDocument", "word/document.xml"))),
            ("word/document.xml", $"<w:document xmlns:w=\"{w}\"><w:body><w:p><w:r><w:rPr><w:rFonts w:ascii=\"DejaVu Sans\"/><w:sz w:val=\"72\"/></w:rPr><w:t>\U0001F600</w:t></w:r></w:p>" +
                "<w:sectPr><w:pgSz w:w=\"2000\" w:h=\"4000\"/><w:pgMar w:top=\"720\" w:right=\"900\" w:bottom=\"720\" w:left=\"900\"/></w:sectPr></w:body></w:document>"));
        try
        {
            // The conversion runs on another task with a time limit. A conversion that never
            // finishes then fails the test instead of hanging the run.
            var conversion = Task.Run(() => OfficeConversion.ToPdf(path));
            Assert.True(conversion.Wait(TimeSpan.FromSeconds(30)));
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }

    [Fact]
    public void WorkbookConvertsWithItsCellsFormatted()
    {
        const string s = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        var path = Package(".xlsx",
            ("_rels/.rels", Rels(("r1", "officeDocument", "xl/workbook.xml"))),
            ("xl/_rels/workbook.xml.rels", Rels(("r1", "worksheet", "worksheets/sheet1.xml"), ("r2", "styles", "styles.xml"), ("r3", "theme", "theme/theme1.xml"))),
            ("xl/theme/theme1.xml", Theme),
            ("xl/workbook.xml", $"<workbook xmlns=\"{s}\" xmlns:r=\"{OfficeDocument}\"><sheets><sheet name=\"Stock\" sheetId=\"1\" r:id=\"r1\"/></sheets></workbook>"),
            ("xl/styles.xml", $"<styleSheet xmlns=\"{s}\"><numFmts count=\"1\"><numFmt numFmtId=\"164\" formatCode=\"0&quot; kg&quot;\"/></numFmts>" +
                "<fonts count=\"1\"><font><sz val=\"11\"/><name val=\"Calibri\"/><scheme val=\"minor\"/></font></fonts>" +
                "<cellXfs count=\"2\"><xf numFmtId=\"0\" fontId=\"0\"/><xf numFmtId=\"164\" fontId=\"0\"/></cellXfs></styleSheet>"),
            ("xl/worksheets/sheet1.xml", $"<worksheet xmlns=\"{s}\"><sheetData><row r=\"1\">" +
                "<c r=\"A1\" t=\"inlineStr\"><is><t>Flour</t></is></c><c r=\"B1\" s=\"1\"><v>12</v></c></row></sheetData></worksheet>"));
        try
        {
            string text = Text(OfficeConversion.ToPdf(path));
            Assert.Contains("Flour", text);
            Assert.Contains("12 kg", text);
        }
        finally { Directory.Delete(Path.GetDirectoryName(path)!, true); }
    }

    [Fact]
    public void NumberFormatsFollowTheBuiltInIdsAndCustomCodes()
    {
        // A fixed culture keeps separators and date order from following the machine's settings.
        var us = CultureInfo.GetCultureInfo("en-US");
        string Built(double value, int id) => OfficeNumberFormat.Format(value, id, null, false, us);
        string Code(double value, string code) => OfficeNumberFormat.Format(value, 0, code, false, us);

        Assert.Equal("1234.5", Built(1234.5, 0));
        Assert.Equal("1,234.50", Built(1234.5, 4));
        // The half rounds away from zero: -1234.5 shows as -1,235 under id 3.
        Assert.Equal("-1,235", Built(-1234.5, 3));
        Assert.Equal("12.50%", Built(0.125, 10));
        Assert.Equal("1.23E+05", Built(123456, 11));
        // Id 12 is a one-digit fraction: 1.5 is 1 1/2.
        Assert.Equal("1 1/2", Built(1.5, 12));
        // 45306.75 is 15 January 2024, 18:00; the 1904 system counts from 1904.
        Assert.Equal("1/15/2024", Built(45306.75, 14));
        Assert.Equal("6:00 PM", Built(45306.75, 18));
        Assert.Equal("1/2/1904", OfficeNumberFormat.Format(1, 14, null, true, us));
        // Id 46 counts elapsed hours past 24: 1.25 days is 30 hours.
        Assert.Equal("30:00:00", Built(1.25, 46));

        // Sections by sign, literals, scaling commas, and minutes told apart from months.
        Assert.Equal("(3.00)", Code(-3, "0.00;(0.00);\"nil\""));
        Assert.Equal("nil", Code(0, "0.00;(0.00);\"nil\""));
        // The trailing comma divides by 1000: 12345 becomes 12.3. [Red] adds no text, and \$ is a
        // literal.
        Assert.Equal("$12.3 k", Code(12345, "[Red]\\$#,##0.0,\" k\""));
        // "mm" after "yyyy-" is the month, and after "hh:" it is minutes.
        Assert.Equal("2024-01-15 18:00", Code(45306.75, "yyyy-mm-dd hh:mm"));
        // "#" prints nothing for a zero integer part.
        Assert.Equal(".50", Code(0.5, "#.00"));
    }
}
