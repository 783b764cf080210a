using System.Windows;
using System.Windows.Controls;

namespace KillerPDF.Shell;

/// <summary>
/// The one plain report window: the text a report of <see cref="Services.LocalizedReports"/> made,
/// read-only, for the reports that have no dialog of their own.
/// </summary>
internal sealed partial class MainWindow
{
    internal void ShowReport(string titleKey, string text)
    {
        var dialog = new Window { Title = Program.AppName + " - " + Loc(titleKey), Width = 640, Height = 560 };
        DialogFrame.Configure(dialog, this, resizable: true);
        var report = UiKit.Field();
        report.Text = text;
        report.IsReadOnly = true;
        report.FontFamily = UiKit.MonoFont;
        report.TextWrapping = TextWrapping.Wrap;
        report.VerticalContentAlignment = VerticalAlignment.Top;
        report.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        var close = UiKit.Make(Loc("Str_DocumentTools_Close"), primary: true);
        close.IsCancel = true;
        close.Click += (_, _) => dialog.Close();
        var body = new DockPanel { Margin = new Thickness(20, 6, 20, 16) };
        var footer = DialogParts.Footer(close);
        DockPanel.SetDock(footer, Dock.Bottom);
        body.Children.Add(footer);
        body.Children.Add(DialogParts.Well(report));
        dialog.Content = DialogFrame.Frame(dialog, this, dialog.Title, dialog.Close, body);
        dialog.Loaded += (_, _) => report.Focus();
        dialog.ShowDialog();
    }
}
