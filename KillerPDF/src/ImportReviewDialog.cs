/*
 * Shows a report as read-only, scrollable text with Cancel and an accept button, plus an optional
 * checkbox whose state callers read through Option after the dialog closes.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace KillerPDF;

internal sealed class ImportReviewDialog : Window
{
    private readonly CheckBox? _option;

    /// <summary>
    /// A null IsChecked counts as unchecked, so this is true only for an explicit check.
    /// </summary>
    internal bool Option => _option?.IsChecked == true;

    internal ImportReviewDialog(
        Window owner,
        string title,
        string report,
        string? optionLabel,
        string? actionLabel = null)
    {
        Title = "KillerPDF - " + title;
        Width = 700;
        Height = 520;
        MinWidth = 460;
        MinHeight = 320;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner);

        var panel = new DockPanel { Margin = new Thickness(20, 6, 20, 16) };
        var cancel = UiKit.Make(L("Str_Btn_Cancel"));
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        var accept = UiKit.Make(actionLabel ?? L("Str_Exchange_Import"), true);
        accept.IsDefault = true;
        // In a ShowDialog call, setting DialogResult closes the window and makes ShowDialog return
        // true.
        accept.Click += (_, _) => DialogResult = true;

        _option = UiKit.CheckBox(optionLabel ?? "");
        // The checkbox is created even without a label, so _option is set; it is then hidden and
        // left out of the footer.
        if (optionLabel == null) _option.Visibility = Visibility.Collapsed;
        var footer = optionLabel == null
            ? DialogParts.Footer(new[] { cancel, accept })
            : DialogParts.Footer(new[] { cancel, accept }, _option);
        DockPanel.SetDock(footer, Dock.Bottom);
        panel.Children.Add(footer);

        var text = UiKit.Field(double.NaN);
        text.Text = report;
        AutomationProperties.SetName(text, title);
        text.IsReadOnly = true;
        text.AcceptsReturn = true;
        text.TextWrapping = TextWrapping.Wrap;
        text.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        panel.Children.Add(DialogParts.Well(text));
        Content = DialogFrame.Frame(this, owner, Title, Close, panel);
        // Focusing the report after load lets keyboard users scroll it at once.
        Loaded += (_, _) => text.Focus();
    }

    /// <summary>
    /// Falls back to the key itself when no string resource matches.
    /// </summary>
    private static string L(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
