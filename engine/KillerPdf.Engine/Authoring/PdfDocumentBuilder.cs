using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using KillerPdf.Engine.ColorManagement;

namespace KillerPdf.Engine.Authoring;

/// <summary>
/// Writes a new PDF file page by page. Each page has its own size and content; fonts and images
/// drawn on several pages are stored once. A builder with no pages still writes a valid file
/// (an empty page tree), which editors start from before importing pages.
/// </summary>
public sealed class PdfDocumentBuilder
{
    private readonly List<(double Width, double Height, PdfContentStreamBuilder? Drawing, ReadOnlyMemory<byte> Content)> _pages = [];

    /// <summary>Adds a page drawn by <paramref name="content"/>, which is read when the file is
    /// built.</summary>
    /// <summary>
    /// 'B' or 'U' to declare the file PDF/A-2b or PDF/A-2u: it then carries the XMP claim, an sRGB
    /// output intent for its DeviceRGB colours and a file identifier. What the pages draw must keep
    /// to the standard themselves (embedded fonts, no missing glyphs, and for 'U' text that maps to
    /// Unicode, as <see cref="PdfContentStreamBuilder"/> writes it).
    /// </summary>
    public char? PdfA2Conformance
    {
        get;
        init => field = value is null or 'B' or 'U' ? value : throw new ArgumentOutOfRangeException(nameof(PdfA2Conformance), "PDF/A-2 conformance is B or U.");
    }

    public void AddPage(double width, double height, PdfContentStreamBuilder content)
    {
        ArgumentNullException.ThrowIfNull(content);
        _pages.Add((width, height, content, default));
    }

    /// <summary>Adds a page whose content stream is <paramref name="content"/> as it is, with no
    /// resources.</summary>
    public void AddPage(double width, double height, ReadOnlyMemory<byte> content) =>
        _pages.Add((width, height, null, content));

    public byte[] Build()
    {
        var writer = new PdfObjectWriter();
        int catalog = writer.Reserve(), tree = writer.Reserve();
        string conformance = "";
        if (PdfA2Conformance is char level)
        {
            // The metadata stays unfiltered so that tools which do not inflate can still read the claim.
            int metadata = writer.Add("<< /Type /Metadata /Subtype /XML >>", Encoding.UTF8.GetBytes(
                "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">" +
                "<rdf:Description rdf:about=\"\" xmlns:pdfaid=\"http://www.aiim.org/pdfa/ns/id/\"><pdfaid:part>2</pdfaid:part><pdfaid:conformance>" + level +
                "</pdfaid:conformance></rdf:Description></rdf:RDF></x:xmpmeta>\n<?xpacket end=\"w\"?>"));
            int profile = writer.Add("<< /N 3 /Filter /FlateDecode >>", PdfObjectWriter.Deflate(SrgbProfile.Bytes));
            conformance = " /Metadata " + metadata + " 0 R /OutputIntents [<< /Type /OutputIntent /S /GTS_PDFA1 /OutputConditionIdentifier (sRGB IEC61966-2.1) /Info (sRGB) /DestOutputProfile " + profile + " 0 R >>]";
        }
        writer.Set(catalog, "<< /Type /Catalog /Pages " + tree + " 0 R" + conformance + " >>");
        var kids = new List<int>();
        foreach (var (width, height, drawing, content) in _pages)
        {
            int page = writer.Reserve();
            int stream = writer.Add("<< /Filter /FlateDecode >>", PdfObjectWriter.Deflate(drawing is null ? content.Span : drawing.Content));
            string resources = drawing?.WriteResources(writer) ?? "<< >>";
            writer.Set(page, "<< /Type /Page /Parent " + tree + " 0 R /MediaBox [0 0 " +
                width.ToString("0.#####", CultureInfo.InvariantCulture) + " " + height.ToString("0.#####", CultureInfo.InvariantCulture) +
                "] /Resources " + resources + " /Contents " + stream + " 0 R >>");
            kids.Add(page);
        }
        writer.Set(tree, "<< /Type /Pages /Kids [" + string.Join(" ", kids.Select(kid => kid + " 0 R")) + "] /Count " + kids.Count + " >>");

        using var output = new MemoryStream();
        // The second line's high bytes tell transfer tools the file is binary.
        output.Write("%PDF-1.7\n"u8);
        output.Write([(byte)'%', 0xE2, 0xE3, 0xCF, 0xD3, (byte)'\n']);
        long[] offsets = writer.WriteTo(output, output.Position);
        long xref = output.Position;
        var tail = new StringBuilder("xref\n0 " + writer.NextNumber + "\n0000000000 65535 f \n");
        foreach (long offset in offsets) tail.Append(offset.ToString("D10", CultureInfo.InvariantCulture)).Append(" 00000 n \n");
        // PDF/A requires a file identifier; a digest of the body gives the same one for the same file.
        string digest = PdfA2Conformance is null ? "" : "<" + Convert.ToHexString(MD5.HashData(output.ToArray())) + ">";
        string identifier = digest.Length == 0 ? "" : " /ID [" + digest + " " + digest + "]";
        tail.Append("trailer\n<< /Size " + writer.NextNumber + " /Root " + catalog + " 0 R" + identifier + " >>\nstartxref\n" + xref + "\n%%EOF\n");
        output.Write(Encoding.ASCII.GetBytes(tail.ToString()));
        return output.ToArray();
    }
}
