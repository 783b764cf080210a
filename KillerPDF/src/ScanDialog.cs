/*
 * Builds a modal scanner picker that lists the given scanner names in a combo box and preselects
 * the last used one, or the first entry if that one is absent. It also offers a checkbox for
 * showing the driver's own settings. After the window closes, the caller reads Confirmed,
 * SelectedIndex and ShowSettings; Confirmed becomes true only through the start button.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace KillerPDF;

/// <summary>Scanner picker for the scan flow: which registered device to drive, and whether the driver's own UI should be
/// offered. Built on the shared dialog design kit (<see cref="DialogFrame"/> / <see cref="UiKit"/>).</summary>
sealed class ScanDialog : Window
{
    readonly ComboBox _scanners;
    readonly CheckBox _showSettings;

    internal bool Confirmed { get; private set; }
    /// <summary>
    /// Items are added in the order of the list passed to the constructor, so this index points
    /// straight into that list.
    /// </summary>
    internal int SelectedIndex => _scanners.SelectedIndex;
    /// <summary>Whether the scanner driver's own settings UI should be shown.</summary>
    internal bool ShowSettings => _showSettings.IsChecked == true;

    internal ScanDialog(Window owner, IReadOnlyList<string> scanners, string? lastScanner, bool showSettings)
    {
        _scanners = new ComboBox { Margin = new Thickness(0, 3, 0, 10) };
        Title = "KillerPDF - " + L("Str_Scan_Title");
        Width = 440;
        SizeToContent = SizeToContent.Height;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner);

        var panel = new StackPanel { Margin = new Thickness(20, 6, 20, 16) };
        var hint = new TextBlock { Text = L("Str_Scan_Hint"), TextWrapping = TextWrapping.Wrap, FontFamily = UiKit.UiFont, FontSize = 12, Margin = new Thickness(0, 0, 0, 10) };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        panel.Children.Add(hint);
        panel.Children.Add(UiKit.GroupLabel(L("Str_Scan_Scanner")));

        foreach (string scanner in scanners)
        {
            _scanners.Items.Add(scanner);
        }
        // A null or unknown lastScanner gives -1 and falls back to entry 0. For example, with
        // scanners [A, B], "B" selects 1 and "C" selects 0.
        int index = lastScanner == null ? -1 : System.Linq.Enumerable.ToList(scanners).IndexOf(lastScanner);
        _scanners.SelectedIndex = index < 0 ? 0 : index;
        // The dark style is applied only if the owner can resolve it; otherwise the combo box
        // keeps its default look.
        if (owner.TryFindResource("DarkComboBox") is Style style)
        {
            _scanners.Style = style;
        }
        System.Windows.Automation.AutomationProperties.SetName(_scanners, L("Str_Scan_Scanner"));
        panel.Children.Add(_scanners);

        _showSettings = UiKit.CheckBox(L("Str_Scan_ShowSettings"));
        _showSettings.IsChecked = showSettings;
        panel.Children.Add(_showSettings);

        var cancel = UiKit.Make(L("Str_Tf_Cancel"));
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        var start = UiKit.Make(L("Str_Scan_Start"), accent: true);
        start.IsDefault = true;
        // Confirmed is set before Close so it is already true when the caller regains control.
        start.Click += (_, _) => { Confirmed = true; Close(); };
        var buttons = UiKit.ButtonRow(cancel, start);
        buttons.Margin = new Thickness(0, 14, 0, 0);
        panel.Children.Add(buttons);

        Content = DialogFrame.Frame(this, owner, Title, Close, panel);
    }

    /// <summary>
    /// Returns the localized string for the key, or the key itself when there is no application or
    /// no string resource by that name.
    /// </summary>
    static string L(string key) => System.Windows.Application.Current?.TryFindResource(key) as string ?? key;
}
