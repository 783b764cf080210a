using KillerPdf.Engine.Documents;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace KillerPDF;

internal sealed partial class ExportDocumentDialog
{
    /// <summary>
    /// Opens on <paramref name="format"/> and <paramref name="mode"/>, the range at "all".
    /// <paramref name="exportNow"/> names the button for an export made right away; a macro step
    /// that only records the choice applies it instead.
    /// </summary>
    internal ExportDocumentDialog(Window owner, PdfStructuredExportFormat format, PdfOfficeExportMode mode, bool exportNow)
    {
        Title = "KillerPDF - " + L("Str_ExportDoc_Suffix");
        Width = 420;
        SizeToContent = SizeToContent.Height;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner);
        var body = new StackPanel { Margin = new Thickness(20, 6, 20, 16) };

        // The choices follow PdfStructuredExportFormat's order, so the format picks its own item.
        _format.ItemsSource = new FormatChoice[]
        {
            new(L("Str_ExportDoc_Word"), PdfStructuredExportFormat.WordDocument),
            new(L("Str_ExportDoc_Excel"), PdfStructuredExportFormat.ExcelWorkbook),
            new(L("Str_ExportDoc_Csv"), PdfStructuredExportFormat.Csv),
            new(L("Str_ExportDoc_Json"), PdfStructuredExportFormat.Json),
            new(L("Str_ExportDoc_Text"), PdfStructuredExportFormat.PlainText),
        };
        _format.SelectedIndex = (int)format;
        Add(body, "Str_ExportImg_Format", _format);

        // Index 1 is PageImages, as Commit reads it; only Word and Excel files can carry either.
        _mode.ItemsSource = new[] { L("Str_ExportDoc_Editable"), L("Str_ExportDoc_PageImages") };
        _mode.SelectedIndex = mode == PdfOfficeExportMode.PageImages ? 1 : 0;
        Add(body, "Str_ExportDoc_Mode", _mode);
        void Office() => _mode.IsEnabled = _format.SelectedItem is FormatChoice
        {
            Format: PdfStructuredExportFormat.WordDocument or PdfStructuredExportFormat.ExcelWorkbook
        };
        _format.SelectionChanged += (_, _) => Office();
        Office();

        _range.Text = Range;
        Add(body, "Str_ExportDoc_Range", _range);

        var cancel = UiKit.Make(L("Str_Btn_Cancel"));
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        var ok = UiKit.Make(L(exportNow ? "Str_ExportImg_Export" : "Str_Tf_Apply"), primary: true);
        ok.IsDefault = true;
        ok.Click += (_, _) => Commit();
        body.Children.Add(DialogParts.Footer(cancel, ok));
        Content = DialogFrame.Frame(this, owner, Title, Close, body);
        Loaded += (_, _) => _format.Focus();
    }

    private static void Add(Panel body, string labelKey, Control control)
    {
        body.Children.Add(UiKit.GroupLabel(L(labelKey)));
        control.Margin = new Thickness(0, 3, 0, 8);
        control.HorizontalAlignment = HorizontalAlignment.Left;
        AutomationProperties.SetName(control, L(labelKey));
        body.Children.Add(control);
    }
}
