using System.Globalization;
using System.Text;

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
        writer.Set(catalog, "<< /Type /Catalog /Pages " + tree + " 0 R >>");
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
        tail.Append("trailer\n<< /Size " + writer.NextNumber + " /Root " + catalog + " 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        output.Write(Encoding.ASCII.GetBytes(tail.ToString()));
        return output.ToArray();
    }
}
