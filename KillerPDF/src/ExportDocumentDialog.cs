/*
 * Lets the user choose a structured export format, a page range and an Office export mode, with
 * the public constructor starting from an Excel workbook in editable mode. Commit copies the
 * choices into the read-only properties, sets Confirmed and closes the window, so callers should
 * read them only when Confirmed is true.
 */
using KillerPdf.Engine.Documents;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace KillerPDF;

/// <summary>Native structured-export target picker for DOCX, workbooks, data and text.</summary>
internal sealed partial class ExportDocumentDialog : Window
{
    private readonly ComboBox _format = UiKit.Combo();
    private readonly TextBox _range = UiKit.Field(280);
    private readonly ComboBox _mode = UiKit.Combo();

    internal bool Confirmed { get; private set; }
    internal PdfStructuredExportFormat Format { get; private set; }
    internal PdfOfficeExportMode OfficeMode { get; private set; }
    internal string Range { get; private set; } = "all";

    internal ExportDocumentDialog(Window owner)
        : this(owner, PdfStructuredExportFormat.ExcelWorkbook, PdfOfficeExportMode.Editable, true)
    {
    }

    private void Commit()
    {
        Format = ((FormatChoice)_format.SelectedItem).Format;
        bool office = Format is PdfStructuredExportFormat.WordDocument or
            PdfStructuredExportFormat.ExcelWorkbook;
        // The second mode entry selects page images only for Word and Excel; every other format
        // ends up Editable whatever the mode box shows.
        OfficeMode = office && _mode.SelectedIndex == 1
            ? PdfOfficeExportMode.PageImages
            : PdfOfficeExportMode.Editable;
        // Range keeps its "all" default unless Commit runs.
        Range = _range.Text.Trim();
        Confirmed = true;
        Close();
    }

    private static string L(string key) =>
        Application.Current.TryFindResource(key) as string ?? key;

    private sealed record FormatChoice(string Label, PdfStructuredExportFormat Format)
    {
        /// <summary>
        /// The combo box shows the label as each item's text.
        /// </summary>
        public override string ToString() => Label;
    }
}
