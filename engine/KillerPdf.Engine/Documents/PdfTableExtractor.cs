namespace KillerPdf.Engine.Documents;

public enum PdfTableExportFormat
{
    Csv,
    Xlsx,
}

/// <summary>Whether a table was found, and the table.</summary>
public sealed record PdfTableExtractionResult(bool Succeeded, PdfExtractedTable? Table);

/// <summary>A cell's text and its box, in points relative to the page's lower-left corner.</summary>
public sealed record PdfExtractedTableCell(string Text, PdfContentBounds Bounds);

/// <summary>A grid of cells read from a page; edits give a new table.</summary>
public sealed class PdfExtractedTable
{
    private readonly PdfExtractedTableCell[,] _cells;

    internal PdfExtractedTable(PdfExtractedTableCell[,] cells) => _cells = cells;

    public int RowCount => _cells.GetLength(0);

    public int ColumnCount => _cells.GetLength(1);

    public PdfExtractedTableCell GetCell(int row, int column) => _cells[row, column];

    public PdfExtractedTable WithCellText(int row, int column, string text)
    {
        var cells = (PdfExtractedTableCell[,])_cells.Clone();
        cells[row, column] = cells[row, column] with { Text = text };
        return new PdfExtractedTable(cells);
    }
}

/// <summary>
/// Reads a table from the text in an area of a page: each line of text is a row, and columns are
/// the stretches across the area that some text covers with clear gaps between them. Within a
/// line, words closer than the gap between columns stay in one cell.
/// </summary>
public static class PdfTableExtractor
{
    /// <param name="region">In points relative to the page's lower-left corner.</param>
    public static PdfTableExtractionResult Extract(PdfDocument document, int pageIndex, PdfContentBounds region, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(region);
        var words = PdfPageContent.Read(document, pageIndex).Words.Where(word =>
        {
            double x = (word.BoundingBox.Left + word.BoundingBox.Right) / 2, y = (word.BoundingBox.Bottom + word.BoundingBox.Top) / 2;
            return x >= region.Left && x <= region.Right && y >= region.Bottom && y <= region.Top;
        });
        cancellationToken.ThrowIfCancellationRequested();
        var rows = PdfPageContent.Lines(words);

        // Words joined into the runs that make cells: a gap of most of an em separates columns,
        // the space between words (about half an em from ink to ink) is narrower.
        var runs = rows.Select(row =>
        {
            double gap = 0.8 * row.Max(word => Math.Max(word.FontSize, word.BoundingBox.Height));
            var joined = new List<List<PdfExtractedWord>>();
            foreach (var word in row)
                if (joined.Count > 0 && word.BoundingBox.Left - joined[^1][^1].BoundingBox.Right < gap) joined[^1].Add(word);
                else joined.Add([word]);
            return joined;
        }).ToList();
        cancellationToken.ThrowIfCancellationRequested();

        var columns = new List<(double Left, double Right)>();
        foreach (var run in runs.SelectMany(row => row).Select(run => (run[0].BoundingBox.Left, run[^1].BoundingBox.Right)).OrderBy(run => run.Left))
            if (columns.Count > 0 && run.Left <= columns[^1].Right) columns[^1] = (columns[^1].Left, Math.Max(columns[^1].Right, run.Right));
            else columns.Add(run);
        if (rows.Count * columns.Count < 2) return new PdfTableExtractionResult(false, null);

        var cells = new PdfExtractedTableCell[rows.Count, columns.Count];
        for (int row = 0; row < rows.Count; row++)
        {
            double bottom = rows[row].Min(word => word.BoundingBox.Bottom), top = rows[row].Max(word => word.BoundingBox.Top);
            for (int column = 0; column < columns.Count; column++)
            {
                var (left, right) = columns[column];
                string text = string.Join(" ", runs[row].Where(run => run[0].BoundingBox.Left >= left && run[0].BoundingBox.Left <= right)
                    .Select(run => string.Join(" ", run.Select(word => word.Text))));
                cells[row, column] = new PdfExtractedTableCell(text, new PdfContentBounds(left, bottom, right, top));
            }
        }
        return new PdfTableExtractionResult(true, new PdfExtractedTable(cells));
    }
}
