/*
 * Builds a modal form with one captioned text box for each label and initial value passed in, in
 * the same order, and reads the trimmed entries back through Values. Confirming sets DialogResult
 * to true, which closes a window opened with ShowDialog, while cancelling just closes it. The
 * buttons sit in a footer docked to the bottom, and the fields go in a scroll area that fills the
 * rest, so a long form scrolls while the buttons stay visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace KillerPDF;

/// <summary>Small modal editor for document-core actions that need simple text values.</summary>
internal sealed class DocumentValuesDialog : Window
{
    private readonly List<TextBox> _fields = new();

    /// <summary>
    /// Each entry matches the field at the same index in the constructor's list, and the array is
    /// empty when no fields were given.
    /// </summary>
    internal string[] Values => _fields.Select(
        static input => input.Text.Trim()).ToArray();

    /// <summary>
    /// Uses the localized OK text as the confirm button label.
    /// </summary>
    internal DocumentValuesDialog(
        Window owner,
        string title,
        params (string Label, string Initial)[] fields)
        : this(owner, title, L("Str_Btn_OK"), fields)
    {
    }

    internal DocumentValuesDialog(
        Window owner,
        string title,
        string confirmText,
        params (string Label, string Initial)[] fields)
    {
        Title = "KillerPDF - " + title;
        Width = 540;
        // Caps the height at the work area minus 80, but never below 300; for example, a
        // 1040-pixel work area gives 960.
        MaxHeight = Math.Max(
            300,
            SystemParameters.WorkArea.Height - 80);
        // The height follows the content up to MaxHeight, and past that the ScrollViewer scrolls
        // instead.
        SizeToContent = SizeToContent.Height;
        UseLayoutRounding = true;

        DialogFrame.Configure(this, owner);
        DockPanel body = new()
        {
            Margin = new Thickness(20, 6, 20, 16)
        };
        StackPanel form = new();

        foreach ((string label, string initial) in fields)
        {
            TextBlock caption = UiKit.GroupLabel(label);
            caption.TextWrapping = TextWrapping.Wrap;
            form.Children.Add(caption);
            TextBox input = UiKit.Field(double.NaN);
            input.Text = initial;
            input.Margin = new Thickness(0, 5, 0, 12);
            // Screen readers announce the box by its caption text.
            AutomationProperties.SetName(input, label);
            _fields.Add(input);
            form.Children.Add(input);
        }

        Button cancel = UiKit.Make(L("Str_Btn_Cancel"));
        cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        Button confirm = UiKit.Make(confirmText, primary: true);
        confirm.IsDefault = true;
        confirm.Click += (_, _) => DialogResult = true;
        DockPanel controls = DialogParts.Footer(new[] { cancel, confirm });
        controls.Margin = new Thickness(0, 2, 0, 0);
        // The footer is added before the scroll area so that, as the DockPanel's last child, the
        // scroll area fills the space left over.
        DockPanel.SetDock(controls, Dock.Bottom);
        body.Children.Add(controls);
        body.Children.Add(new ScrollViewer
        {
            Content = form,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        });
        Content = DialogFrame.Frame(
            this, owner, Title, Close, body, markAlpha: 1);
        // Does nothing when the dialog has no fields.
        Loaded += (_, _) => _fields.FirstOrDefault()?.Focus();
    }

    private static string L(string key)
    {
        // Falls back to the key itself when the resource is missing or is not a string.
        return Application.Current.TryFindResource(key) as string ?? key;
    }
}
