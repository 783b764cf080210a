using System.Text;

namespace KillerPdf.Engine.Documents;

/// <summary>Writes a table read from a page as a file.</summary>
public static class PdfTableExport
{
    /// <summary>
    /// CSV: a line a row, fields quoted only when they need it, UTF-8. XLSX: a workbook of one
    /// sheet, "Table", with every cell as the text it was read as.
    /// </summary>
    public static byte[] Write(PdfExtractedTable table, PdfTableExportFormat format)
    {
        ArgumentNullException.ThrowIfNull(table);
        var rows = Enumerable.Range(0, table.RowCount)
            .Select(row => Enumerable.Range(0, table.ColumnCount).Select(column => table.GetCell(row, column).Text).ToList()).ToList();
        if (format == PdfTableExportFormat.Csv)
            return Encoding.UTF8.GetBytes(string.Concat(rows.Select(row => string.Join(",", row.Select(PdfStructuredExportMacro.Csv)) + "\r\n")));
        string sheet = $"<worksheet xmlns=\"{PdfStructuredExportMacro.Main}spreadsheetml/2006/main\"><sheetData>" + string.Concat(rows.Select((row, index) =>
            $"<row r=\"{index + 1}\">" + string.Concat(row.Select((text, column) =>
                $"<c r=\"{Column(column)}{index + 1}\" t=\"inlineStr\"><is><t xml:space=\"preserve\">{PdfStructuredExportMacro.Xml(text)}</t></is></c>")) + "</row>")) +
            "</sheetData></worksheet>";
        return PdfStructuredExportMacro.Workbook("Table", [("xl/worksheets/sheet1.xml", sheet)]);
    }

    /// <summary>The column's letters: A to Z, then AA, AB, ….</summary>
    private static string Column(int index) => index < 26 ? ((char)('A' + index)).ToString() : Column(index / 26 - 1) + (char)('A' + index % 26);
}
