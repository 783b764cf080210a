using System.Windows;
using System.Windows.Controls;

namespace KillerPDF;

/// <summary>The app's message box: the themed dialog frame around a message and its buttons.</summary>
internal static class KillerDialog
{
    /// <summary>
    /// Shows the message modally over <paramref name="parent"/>. <paramref name="owner"/> says the
    /// parent is a dialog of its own: the box is centred on it rather than on the screen.
    /// <paramref name="defaultResult"/> picks the button Enter presses; without one it is the first.
    /// Closing the box any other way answers Cancel, No or OK, as the buttons allow.
    /// </summary>
    internal static MessageBoxResult Show(Window? parent, string message, string title,
        MessageBoxButton buttons = MessageBoxButton.OK, MessageBoxImage icon = MessageBoxImage.None,
        bool owner = false, MessageBoxResult defaultResult = MessageBoxResult.None)
    {
        MessageBoxResult[] answers = buttons switch
        {
            MessageBoxButton.OKCancel => [MessageBoxResult.OK, MessageBoxResult.Cancel],
            MessageBoxButton.YesNo => [MessageBoxResult.Yes, MessageBoxResult.No],
            MessageBoxButton.YesNoCancel => [MessageBoxResult.Yes, MessageBoxResult.No, MessageBoxResult.Cancel],
            _ => [MessageBoxResult.OK],
        };
        MessageBoxResult result = answers[^1];
        var box = new Window { Title = title, Width = 440, SizeToContent = SizeToContent.Height, UseLayoutRounding = true };
        DialogFrame.Configure(box, parent is { IsLoaded: true } ? parent : null);
        if (!owner) box.WindowStartupLocation = WindowStartupLocation.CenterScreen;

        var text = new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        var content = new DockPanel { Margin = new Thickness(20, 8, 20, 16) };
        var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0) };
        bool anyDefault = Array.IndexOf(answers, defaultResult) >= 0;
        foreach (MessageBoxResult answer in answers)
        {
            bool isDefault = anyDefault ? answer == defaultResult : answer == answers[0];
            Button button = UiKit.Make(L(answer switch
            {
                MessageBoxResult.Yes => "Str_Btn_Yes",
                MessageBoxResult.No => "Str_Btn_No",
                MessageBoxResult.Cancel => "Str_Btn_Cancel",
                _ => "Str_Btn_OK",
            }), primary: isDefault);
            button.IsDefault = isDefault;
            button.IsCancel = answer == answers[^1];
            if (row.Children.Count > 0) button.Margin = new Thickness(8, 0, 0, 0);
            button.Click += (_, _) => { result = answer; box.DialogResult = true; };
            row.Children.Add(button);
        }
        DockPanel.SetDock(row, Dock.Bottom);
        content.Children.Add(row);
        if (Glyph(icon) is int glyph)
        {
            TextBlock mark = DialogParts.Glyph(glyph, 28);
            mark.Margin = new Thickness(0, 0, 16, 0);
            mark.VerticalAlignment = VerticalAlignment.Top;
            mark.SetResourceReference(TextBlock.ForegroundProperty,
                icon is MessageBoxImage.Error or MessageBoxImage.Warning ? "DangerRed" : "PrimaryBrush");
            DockPanel.SetDock(mark, Dock.Left);
            content.Children.Add(mark);
        }
        content.Children.Add(text);
        box.Content = DialogFrame.Frame(box, parent, title, box.Close, content);
        box.ShowDialog();
        return result;
    }

    /// <summary>Segoe MDL2 glyphs; Hand, Stop and Error share a value, as do the warning and information pairs.</summary>
    private static int? Glyph(MessageBoxImage icon) => icon switch
    {
        MessageBoxImage.Error => 0xE783,
        MessageBoxImage.Warning => 0xE7BA,
        MessageBoxImage.Information => 0xE946,
        MessageBoxImage.Question => 0xE9CE,
        _ => null,
    };

    private static string L(string key) => Application.Current?.TryFindResource(key) as string ?? key;
}
