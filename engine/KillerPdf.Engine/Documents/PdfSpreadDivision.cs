using PdfSharp.Drawing;
using PdfSharp.Pdf.IO;
using SharpDocument = PdfSharp.Pdf.PdfDocument;
using SharpRectangle = PdfSharp.Pdf.PdfRectangle;

namespace KillerPdf.Engine.Documents;

/// <summary>How a spread is cut: a vertical line gives left and right pages, a horizontal one top and bottom.</summary>
public enum PdfSpreadDivisionDirection
{
    LeftRight,
    TopBottom,
}

/// <summary>Divides spreads (two pages scanned or set as one) into single pages.</summary>
public static class PdfSpreadDivision
{
    /// <summary>
    /// Replaces each chosen page by two pages that show its parts on either side of the line:
    /// left then right, or top then bottom, as the page is shown (its rotation kept). The line
    /// lies at <paramref name="position"/> (0 to 1) of the width from the left, or of the height
    /// from the top. The content is not copied apart: both pages share it and are cut by their boxes.
    /// </summary>
    /// <param name="pageIndexes">0-based pages to divide; null divides all.</param>
    public static byte[] Divide(ReadOnlyMemory<byte> source, PdfSpreadDivisionDirection direction, double position = 0.5,
        IReadOnlyCollection<int>? pageIndexes = null)
    {
        if (!(position > 0 && position < 1)) throw new ArgumentOutOfRangeException(nameof(position));
        var input = PdfReader.Open(new MemoryStream(source.ToArray(), false), PdfDocumentOpenMode.Import);
        var output = new SharpDocument();
        for (int index = 0; index < input.PageCount; index++)
        {
            var page = input.Pages[index];
            if (pageIndexes is not null && !pageIndexes.Contains(index))
            {
                output.AddPage(page);
                continue;
            }
            var (width, height) = PageStamp.VisibleSize(page);
            (double, double, double, double)[] parts = direction == PdfSpreadDivisionDirection.LeftRight
                ? [(0, 0, width * position, height), (width * position, 0, width, height)]
                : [(0, height * (1 - position), width, height), (0, 0, width, height * (1 - position))];
            foreach (var (left, bottom, right, top) in parts)
            {
                var part = output.AddPage(page);
                var (x1, y1) = PageStamp.ToPage(page, left, bottom);
                var (x2, y2) = PageStamp.ToPage(page, right, top);
                part.MediaBox = part.CropBox = new SharpRectangle(new XPoint(Math.Min(x1, x2), Math.Min(y1, y2)), new XPoint(Math.Max(x1, x2), Math.Max(y1, y2)));
            }
        }
        FormWriter.KeepMetadata(input, output);
        return FormWriter.Save(output);
    }
}
