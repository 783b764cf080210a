using System.Buffers.Binary;
using System.Text;
using KillerPdf.Engine.Authoring;

namespace KillerPdf.Engine.Formats.Djvu;

/// <summary>
/// Stand-in: no served package decodes DjVu, and a decoder (ZP coding, BZZ, JB2, IW44) would
/// outgrow everything that calls it. This reads the IFF85 container only - <c>AT&amp;TFORM</c>, a
/// single <c>DJVU</c> page or a bundled <c>DJVM</c> whose <c>DIRM</c> lists the pages, and each
/// page's <c>INFO</c> chunk for its size, resolution and rotation - and gives blank pages of those
/// sizes: conversion writes blank pages with a <c>PageNotConverted</c> diagnostic each, renders are
/// blank and text is empty.
/// </summary>
public sealed class DjvuDocument
{
    /// <summary>Chunk ids a DjVu page may carry; any other is skipped with a notice.</summary>
    private static readonly HashSet<string> KnownChunks =
        ["INFO", "INCL", "CIDa", "BG44", "FG44", "BGjp", "FGjp", "BG2k", "FG2k", "Sjbz", "Djbz", "Smmr", "FGbz", "TH44", "TXTa", "TXTz", "ANTa", "ANTz", "WMRM"];

    private DjvuDocument(IReadOnlyList<DjvuPage> pages, IReadOnlyList<DjvuDiagnostic> diagnostics, bool hasBookmarks)
        => (Pages, Diagnostics, HasBookmarks) = (pages, diagnostics, hasBookmarks);

    /// <summary>The pages in document order.</summary>
    internal IReadOnlyList<DjvuPage> Pages { get; }

    /// <summary>What the container read skipped.</summary>
    internal IReadOnlyList<DjvuDiagnostic> Diagnostics { get; }

    internal bool HasBookmarks { get; }

    /// <summary>Reads the container of <paramref name="source"/>, which is kept, not copied.</summary>
    /// <exception cref="InvalidDataException">The bytes are no DjVu document with pages.</exception>
    /// <exception cref="NotSupportedException">An indirect multi-file document, whose pages are
    /// other files.</exception>
    public static DjvuDocument OpenOwned(byte[] source, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(source);
        cancellationToken.ThrowIfCancellationRequested();
        if (source.Length < 16 || Id(source, 0) != "AT&T" || Id(source, 4) != "FORM")
            throw new InvalidDataException("The data is not a DjVu document.");
        var pages = new List<DjvuPage>();
        var diagnostics = new List<DjvuDiagnostic>();
        bool bookmarks = false;
        var (kind, start, end) = Form(source, 4);
        if (kind == "DJVU")
            pages.Add(ReadPage(source, start, end, 0, diagnostics));
        else if (kind == "DJVM")
        {
            var chunks = Chunks(source, start, end).ToList();
            bookmarks = chunks.Any(chunk => chunk.Id == "NAVM");
            var (_, dirm, dirmEnd) = chunks.FirstOrDefault(chunk => chunk.Id == "DIRM");
            if (dirmEnd - dirm < 3) throw new InvalidDataException("The DjVu document has no page directory.");
            if ((source[dirm] & 0x80) == 0)
                throw new NotSupportedException("Indirect DjVu documents keep their pages in other files, which cannot be read here.");
            int files = BinaryPrimitives.ReadUInt16BigEndian(source.AsSpan(dirm + 1));
            if (dirm + 3 + files * 4 > dirmEnd) throw new InvalidDataException("The DjVu page directory is cut short.");
            for (int file = 0; file < files; file++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                int offset = BinaryPrimitives.ReadInt32BigEndian(source.AsSpan(dirm + 3 + file * 4));
                // Writers differ on whether the offset counts the AT&T prefix; the FORM says which.
                if (offset >= 0 && offset + 4 <= source.Length && Id(source, offset) != "FORM") offset += 4;
                if (offset < 0 || offset + 12 > source.Length || Id(source, offset) != "FORM")
                    throw new InvalidDataException("A DjVu directory entry points outside the document.");
                var (component, first, last) = Form(source, offset);
                // Shared dictionaries (DJVI) and thumbnails (THUM) are no pages.
                if (component == "DJVU") pages.Add(ReadPage(source, first, last, pages.Count, diagnostics));
            }
        }
        else
            throw new InvalidDataException("The DjVu file holds no pages (" + kind + ").");
        if (pages.Count == 0) throw new InvalidDataException("The DjVu document has no pages.");
        return new DjvuDocument(pages, diagnostics, bookmarks);
    }

    /// <summary>
    /// Writes every page as a blank PDF page of its shown size (turned by its rotation) and adds
    /// to <paramref name="notices"/> what was left out: each page's image, each text layer and the
    /// bookmarks. The JPEG encoder in <paramref name="options"/> is not reached, since no page
    /// image is decoded.
    /// </summary>
    public byte[] ConvertToPdf(DjvuPdfConversionOptions options, ICollection<DjvuDiagnostic> notices, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(notices);
        var builder = new PdfDocumentBuilder();
        foreach (var diagnostic in Diagnostics) notices.Add(diagnostic);
        if (HasBookmarks)
            notices.Add(new("BookmarksNotConverted", null, "The document's bookmarks were not converted."));
        for (int index = 0; index < Pages.Count; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var page = Pages[index];
            bool turned = page.Rotation is 90 or 270;
            builder.AddPage(turned ? page.HeightPoints : page.WidthPoints, turned ? page.WidthPoints : page.HeightPoints, ReadOnlyMemory<byte>.Empty);
            notices.Add(new("PageNotConverted", index, "The page image was left blank: DjVu images are not decoded here."));
            if (page.HasText)
                notices.Add(TextNotConverted(index));
        }
        return builder.Build();
    }

    internal static DjvuDiagnostic TextNotConverted(int pageIndex)
        => new("TextNotConverted", pageIndex, "The page's text layer is not decoded here.");

    private static DjvuPage ReadPage(byte[] source, int start, int end, int index, List<DjvuDiagnostic> diagnostics)
    {
        DjvuPage? page = null;
        bool text = false;
        foreach (var (id, data, dataEnd) in Chunks(source, start, end))
        {
            text |= id is "TXTa" or "TXTz";
            if (id == "INFO" && dataEnd - data >= 4)
            {
                var info = source.AsSpan(data, dataEnd - data);
                int dpi = info.Length >= 8 ? BinaryPrimitives.ReadUInt16LittleEndian(info[6..]) : 300;
                // The low three flag bits: 1 upright, 6 turned 90 degrees anticlockwise, 2 upside
                // down, 5 turned 90 degrees clockwise; kept as clockwise degrees, like /Rotate.
                int rotation = info.Length >= 10 ? (info[9] & 7) switch { 6 => 270, 2 => 180, 5 => 90, _ => 0 } : 0;
                page = new DjvuPage(BinaryPrimitives.ReadUInt16BigEndian(info), BinaryPrimitives.ReadUInt16BigEndian(info[2..]),
                    dpi is < 25 or > 6000 ? 300 : dpi, rotation, false);
            }
            else if (!KnownChunks.Contains(id))
                diagnostics.Add(new("UnrecognizedChunkSkipped", index, "The chunk '" + id + "' is not a DjVu page chunk and was skipped."));
        }
        if (page is null || page.Width == 0 || page.Height == 0)
            throw new InvalidDataException("DjVu page " + (index + 1) + " has no INFO chunk with its size.");
        return page with { HasText = text };
    }

    /// <summary>A FORM chunk at <paramref name="offset"/>: its kind and the span of what follows the
    /// kind.</summary>
    private static (string Kind, int Start, int End) Form(byte[] source, int offset)
    {
        long end = offset + 8L + BinaryPrimitives.ReadUInt32BigEndian(source.AsSpan(offset + 4));
        if (end > source.Length || end < offset + 12) throw new InvalidDataException("A DjVu FORM chunk is cut short.");
        return (Id(source, offset + 8), offset + 12, (int)end);
    }

    /// <summary>The chunks between <paramref name="start"/> and <paramref name="end"/>, each with
    /// the span of its data; chunks start on even offsets.</summary>
    private static IEnumerable<(string Id, int Data, int End)> Chunks(byte[] source, int start, int end)
    {
        for (int at = start; at + 8 <= end;)
        {
            long dataEnd = at + 8L + BinaryPrimitives.ReadUInt32BigEndian(source.AsSpan(at + 4));
            if (dataEnd > end) throw new InvalidDataException("A DjVu chunk runs past its FORM.");
            yield return (Id(source, at), at + 8, (int)dataEnd);
            at = (int)(dataEnd + (dataEnd & 1));
        }
    }

    private static string Id(byte[] source, int offset) => Encoding.ASCII.GetString(source, offset, 4);
}

/// <summary>One page as its INFO chunk gives it: pixels, pixels per inch and clockwise rotation.</summary>
internal sealed record DjvuPage(int Width, int Height, int Dpi, int Rotation, bool HasText)
{
    internal double WidthPoints => Width * 72.0 / Dpi;

    internal double HeightPoints => Height * 72.0 / Dpi;
}

/// <summary>How DjVu page images are written into a PDF: the JPEG encoder for photo layers and its
/// quality (1 to 100).</summary>
public sealed record DjvuPdfConversionOptions
{
    public Func<ReadOnlySpan<byte>, int, int, int, int, byte[]>? JpegEncoder { get; init; }

    public int JpegQuality { get; init; } = 90;
}
