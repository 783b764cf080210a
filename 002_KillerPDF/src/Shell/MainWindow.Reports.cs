using System.Windows;
using System.Windows.Controls;

namespace KillerPDF.Shell;

/// <summary>The window the reports without a dialog of their own are read in.</summary>
internal sealed partial class MainWindow
{
    /// <summary>Shows a report's text (<see cref="Services.LocalizedReports"/>) in a plain read-only
    /// window titled by <paramref name="titleKey"/>; the text can be selected and copied.</summary>
    internal void ShowReport(string titleKey, string text)
    {
        var window = new Window { Title = Program.AppName + " - " + Loc(titleKey), Width = 640, Height = 520, MinWidth = 360, MinHeight = 240 };
        DialogFrame.Configure(window, this, resizable: true);
        var report = new TextBox
        {
            Text = text, IsReadOnly = true, FontFamily = UiKit.MonoFont, VerticalContentAlignment = VerticalAlignment.Top,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        System.Windows.Automation.AutomationProperties.SetName(report, Loc(titleKey));
        var close = UiKit.Make(Loc("Str_DocumentTools_Close"), accent: true);
        close.IsCancel = true;
        close.Click += (_, _) => window.Close();
        var footer = DialogParts.Footer(close);
        DockPanel.SetDock(footer, Dock.Bottom);
        var body = new DockPanel { Margin = new Thickness(20, 6, 20, 16) };
        body.Children.Add(footer);
        body.Children.Add(DialogParts.Well(report));
        window.Content = DialogFrame.Frame(window, this, window.Title, window.Close, body);
        window.Loaded += (_, _) => report.Focus();
        window.ShowDialog();
    }
}
