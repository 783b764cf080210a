/*
 * Shows measurement results grouped by page, with a clipboard copy of the same grouping as
 * tab-separated text and CSV or JSON saves. The constructor builds everything at once: the table
 * from FillTable, the copy text from ReportText, and a header, footer and scroller placed in the
 * shared dialog frame. Saves go through GatedReportSave with the mayExport gate and a save picker,
 * while a delegate produces CSV or JSON from the stored results. With no results the actions are
 * disabled and an empty hint fills the well.
 */
using KillerPDF.Services;
using KillerPdf.Engine.Documents;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Button = System.Windows.Controls.Button;
using TextBox = System.Windows.Controls.TextBox;
using Clipboard = System.Windows.Clipboard;
using Control = System.Windows.Controls.Control;
using DockPanel = System.Windows.Controls.DockPanel;
using TextBlock = System.Windows.Controls.TextBlock;
using Orientation = System.Windows.Controls.Orientation;
using System.Runtime.InteropServices;
using System.Linq;
using KillerPDF.Controls;

namespace KillerPDF;

internal sealed class MeasurementReportDialog : Window
{
    private readonly IReadOnlyList<PdfMeasurementResult> _results;
    private readonly string _baseName;
    /// <summary>
    /// Handed to GatedReportSave as the export gate on every save.
    /// </summary>
    private readonly Func<bool> _mayExport;

    internal MeasurementReportDialog(Window owner,
        IReadOnlyList<PdfMeasurementResult> results,
        string baseName,
        Func<bool> mayExport)
    {
        _results = results;
        _baseName = baseName;
        _mayExport = mayExport;
        Title = "KillerPDF - " + L("Str_MeasureReport_Title");
        SizeToContent = SizeToContent.WidthAndHeight;
        MinWidth = 460;
        MaxWidth = 900;
        // Height is capped at the smaller of 720 and 80% of the work area: a 1040-pixel work area
        // gives 720, an 800-pixel one gives 640.
        MaxHeight = Math.Min(720, SystemParameters.WorkArea.Height * 0.8);
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner);

        var body = new DockPanel { Margin = new Thickness(20, 6, 20, 16) };
        // Built once here, so the copy button always sends this snapshot of the results.
        string report = ReportText(results);
        bool hasResults = results.Count > 0;

        var table = new Grid { Margin = new Thickness(12, 4, 12, 10) };
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        FillTable(table, results);

        var scroller = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,
            Content = table,
            MinHeight = hasResults ? 0 : 64
        };
        AutomationProperties.SetName(scroller, L("Str_MeasureReport_Title"));

        var copied = new TextBlock { Text = L("Str_DocumentTools_Copied"), Visibility = Visibility.Collapsed };
        copied.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        var copy = DialogParts.IconAction("Str_DocumentTools_Copy", 0xE8C8, (_, __) =>
        {
            try
            {
                // Clipboard access can throw an ExternalException when the clipboard is
                // unavailable; the error is then shown and the Copied note stays hidden.
                Clipboard.SetText(report);
                copied.Visibility = Visibility.Visible;
            }
            catch (System.Runtime.InteropServices.ExternalException ex)
            {
                KillerDialog.Show(this, L("Str_DocumentTools_Failed") + "\n" + ex.Message, "KillerPDF", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        });
        var exportCsv = DialogParts.IconAction("Str_MeasureReport_SaveCsv", 0xE898, (_, __) =>
            Save("csv", "CSV|*.csv", () => PdfMeasurementReport.ToCsv(_results)));
        var exportJson = DialogParts.IconAction("Str_MeasureReport_SaveJson", 0xE74E, (_, __) =>
            Save("json", "JSON|*.json", () => PdfMeasurementReport.ToJson(_results)));
        // Copy, CSV and JSON need results, so all three are disabled for an empty list.
        exportCsv.IsEnabled = exportJson.IsEnabled = copy.IsEnabled = hasResults;

        var close = UiKit.Make(L("Str_DocumentTools_Close"), true);
        // Being both default and cancel, Close answers to Enter as well as Escape.
        close.IsDefault = close.IsCancel = true;
        close.Click += (_, __) => Close();
        var footer = DialogParts.Footer([close], copied);
        DockPanel.SetDock(footer, Dock.Bottom);
        // Footer and header are docked before the well is added, so the well, added last, fills
        // the remaining space.
        body.Children.Add(footer);

        // The count appears in the title only when there are results; otherwise the plain report
        // title is used.
        var header = DialogParts.Header(
            hasResults
                ? string.Format(L("Str_MeasureReport_Count"), results.Count)
                : L("Str_MeasureReport_Title"),
            [copy, exportCsv, exportJson]);
        DockPanel.SetDock(header, Dock.Top);
        body.Children.Add(header);
        body.Children.Add(DialogParts.Well(scroller,
            hasResults ? null : DialogParts.EmptyHint("Str_MeasureReport_None")));

        Content = DialogFrame.Frame(this, owner, Title, Close, body);
    }

    private static void FillTable(Grid table, IReadOnlyList<PdfMeasurementResult> results)
    {
        bool first = true;
        // GroupBy keeps pages in the order they first appear rather than sorting them; headings
        // show PageIndex plus one, so index 0 reads as page 1.
        foreach (var pageGroup in results.GroupBy(result => result.PageIndex))
        {
            AddCell(string.Format(L("Str_MeasureReport_Page"), pageGroup.Key + 1), 0, 3, "TextBrush", FontWeights.SemiBold,
                new Thickness(0, first ? 4 : 10, 0, 3));
            first = false;
            foreach (var item in pageGroup)
            {
                AddCell(item.Kind, 0);
                AddCell(item.Label ?? "", 1);
                // A profile of "-" is shown as a blank cell.
                AddCell(item.Profile != "-" ? item.Profile : "", 2, brush: "MutedTextBrush");
            }
        }

        void AddCell(string text, int column, int span = 1, string brush = "TextBrush",
            FontWeight? weight = null, Thickness? margin = null)
        {
            // Only a column-0 cell starts a new row, so each page heading and each result's kind
            // open a row and the label and profile cells join it.
            if (column == 0)
                table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var cell = new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = weight ?? FontWeights.Normal,
                Margin = margin ?? new Thickness(0, 2, column < 2 ? 28 : 0, 2)
            };
            cell.SetResourceReference(TextBlock.FontFamilyProperty, "UiFont");
            cell.SetResourceReference(TextBlock.ForegroundProperty, brush);
            // Placed in the last row added, which is the one its column-0 cell created.
            Grid.SetRow(cell, table.RowDefinitions.Count - 1);
            Grid.SetColumn(cell, column);
            Grid.SetColumnSpan(cell, span);
            table.Children.Add(cell);
        }
    }

    private static string ReportText(IReadOnlyList<PdfMeasurementResult> results)
    {
        if (results.Count == 0)
            return L("Str_MeasureReport_None");
        var text = new System.Text.StringBuilder();
        text.AppendLine(string.Format(L("Str_MeasureReport_Count"), results.Count));
        foreach (var pageGroup in results.GroupBy(result => result.PageIndex))
        {
            text.AppendLine();
            text.AppendLine(string.Format(L("Str_MeasureReport_Page"), pageGroup.Key + 1));
            foreach (var item in pageGroup)
            {
                // Each result becomes one line: kind, a tab, the label, then a tab and the profile
                // only when the profile is not "-".
                text.Append(item.Kind).Append('\t').Append(item.Label ?? "");
                if (item.Profile != "-")
                    text.Append('\t').Append(item.Profile);
                text.AppendLine();
            }
        }
        // TrimEnd drops the line break left after the last result.
        return text.ToString().TrimEnd();
    }

    private void Save(string extension, string filter, Func<string> content)
    {
        try
        {
            // GatedReportSave receives the export gate, a picker that returns the chosen path or
            // null, and the content delegate; a null result ends the save without a message.
            string? path = GatedReportSave.Save(_mayExport, () =>
            {
                var dialog = new FileDialog(FileDialogMode.Save)
                {
                    Filter = filter,
                    Title = L("Str_MeasureReport_Title"),
                    CheckFileExists = false,
                    CheckPathExists = true,
                    RequireFilterExtension = true,
                    FileName = _baseName + " - " + L("Str_MeasureReport_Title") + "." + extension
                };
                return dialog.ShowDialog(this) == true ? dialog.FileName : null;
            }, content);
            if (path is null)
                return;
            KillerDialog.Show(this,
                string.Format(L("Str_MeasureReport_Saved"), System.IO.Path.GetFileName(path)),
                "KillerPDF", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Only IO and access failures are caught and reported here; other exceptions
            // propagate.
            KillerDialog.Show(this, L("Str_DocumentTools_Failed") + "\n" + ex.Message,
                "KillerPDF", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// The null-conditional lets a missing Application fall back to the key, just as an unknown key
    /// does.
    /// </summary>
    private static string L(string key) =>
        Application.Current?.TryFindResource(key) as string ?? key;
}
