using System.Windows;
using System.Windows.Controls;

namespace KillerPDF;

/// <summary>
/// A yes-or-no question with a heading, a detail line and an optional check box. The caller sets
/// <see cref="Window.Owner"/> and reads <see cref="Confirmed"/> and <see cref="Check1Checked"/> after
/// ShowDialog.
/// </summary>
internal sealed class ConfirmDialog : Window
{
    private readonly CheckBox? _check;

    internal bool Confirmed { get; private set; }

    /// <summary>The check box's state when the dialog closed; false without one.</summary>
    internal bool Check1Checked => _check?.IsChecked == true;

    internal ConfirmDialog(string heading, string detail, string confirmText, string cancelText,
        string? checkText = null, bool checkInitial = false)
    {
        Title = "KillerPDF";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, null);
        // The owner arrives after the constructor, in the caller's initializer.
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var body = new StackPanel { Margin = new Thickness(20, 4, 20, 16) };
        TextBlock title = UiKit.GroupLabel(heading);
        title.FontSize = 15;
        title.Margin = new Thickness(0, 0, 0, 8);
        body.Children.Add(title);
        var text = new TextBlock { Text = detail, TextWrapping = TextWrapping.Wrap };
        text.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
        body.Children.Add(text);
        if (checkText is not null)
        {
            _check = UiKit.CheckBox(checkText);
            _check.IsChecked = checkInitial;
            _check.Margin = new Thickness(0, 12, 0, 0);
            body.Children.Add(_check);
        }
        Button cancel = UiKit.Make(cancelText);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => DialogResult = false;
        Button confirm = UiKit.Make(confirmText, primary: true);
        confirm.IsDefault = true;
        confirm.Click += (_, _) => { Confirmed = true; DialogResult = true; };
        StackPanel row = UiKit.ButtonRow(cancel, confirm);
        row.Margin = new Thickness(0, 16, 0, 0);
        body.Children.Add(row);
        Content = DialogFrame.Frame(this, null, Title, Close, body);
        Loaded += (_, _) => confirm.Focus();
    }
}
