/*
 * Collects the sanitize options offered when a redaction is finished and exposes them through
 * Choices and SaveCopy. The constructor stacks seven structure checkboxes and a save-copy
 * checkbox, all checked at the start. Only Continue runs Commit, which copies every box into a
 * SanitizeChoices record and sets DialogResult to true. Skip, the cancel key and the frame's close
 * callback set DialogResult to false without running Commit, so both properties are meaningful
 * only after ShowDialog returns true.
 */
using System.Windows;
using System.Windows.Controls;

namespace KillerPDF;

// The finish-time dialog for the sanitize pass. Lets the user pick which document
// structures to remove, skip the pass entirely, or continue and choose whether
// the result is saved as a separate copy.
internal sealed class RedactionFinishDialog : Window
{
    /// <summary>
    /// Assigned only in Commit, so it keeps its default value when the dialog is skipped or closed.
    /// </summary>
    internal KillerPDF.Services.PdfEngineIntegration.SanitizeChoices Choices { get; private set; }
    internal bool SaveCopy { get; private set; }

    private readonly CheckBox _comments, _attachments, _forms, _layers, _scripts, _links, _bookmarks;
    private readonly CheckBox _saveCopy;

    internal RedactionFinishDialog(Window owner, string copyName)
    {
        Title = "KillerPDF - " + L("Str_RedactFinish_Title");
        Width = 460;
        SizeToContent = SizeToContent.Height;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner, topMost: false, popupSurface: true);

        var body = new StackPanel { Margin = new Thickness(20, 6, 20, 16) };

        body.Children.Add(new TextBlock
        {
            Text = L("Str_RedactFinish_Message"),
            Foreground = UiKit.Brush("TextBrush"),
            FontFamily = UiKit.UiFont, FontSize = 13, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12)
        });

        // The local function appends each box to body as it is created, so the order of these
        // calls is the on-screen order.
        _comments = AddStructureChoice("Str_RedactFinish_Comments");
        _attachments = AddStructureChoice("Str_RedactFinish_Attachments");
        _forms = AddStructureChoice("Str_RedactFinish_Forms");
        _layers = AddStructureChoice("Str_RedactFinish_Layers");
        _scripts = AddStructureChoice("Str_RedactFinish_Scripts");
        _links = AddStructureChoice("Str_RedactFinish_Links");
        _bookmarks = AddStructureChoice("Str_RedactFinish_Bookmarks");

        body.Children.Add(new TextBlock
        {
            Text = L("Str_RedactFinish_Note"),
            Foreground = UiKit.Brush("MutedTextBrush"),
            FontFamily = UiKit.UiFont, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 4, 0, 12)
        });

        // Hairline rule separating the save target from the structure choices.
        body.Children.Add(new Border
        {
            Height = 1, Background = UiKit.Brush("CardBorderBrush"), Opacity = 0.6,
            Margin = new Thickness(0, 0, 0, 12)
        });

        // copyName is inserted into the localized format string through string.Format, so the name
        // appears wherever the resource text places its placeholder.
        _saveCopy = UiKit.CheckBox(string.Format(L("Str_RedactFinish_SaveCopy"), copyName));
        _saveCopy.IsChecked = true;
        _saveCopy.Margin = new Thickness(0, 0, 0, 14);
        body.Children.Add(_saveCopy);

        var skip = UiKit.Make(L("Str_RedactFinish_Skip"), accent: false);
        skip.IsCancel = true;
        // A false DialogResult tells the ShowDialog caller that the pass was skipped, and Choices
        // is left unset.
        skip.Click += (_, _) => { DialogResult = false; Close(); };

        var go = UiKit.Make(L("Str_RedactFinish_Continue"), accent: true);
        go.IsDefault = true;
        go.Click += (_, _) => Commit();

        body.Children.Add(UiKit.ButtonRow(skip, go));

        Content = DialogFrame.Frame(this, owner, Title, () => { DialogResult = false; Close(); }, body);

        // Captures body from the constructor, which is why it is declared here rather than as a
        // separate method.
        CheckBox AddStructureChoice(string key)
        {
            var box = UiKit.CheckBox(L(key));
            box.IsChecked = true;
            box.Margin = new Thickness(0, 0, 0, 6);
            body.Children.Add(box);
            return box;
        }
    }

    private void Commit()
    {
        // Each checkbox maps to exactly one flag; the forms box maps to FlattenForms rather than
        // to a removal flag.
        Choices = new KillerPDF.Services.PdfEngineIntegration.SanitizeChoices(
            RemoveComments: Checked(_comments),
            RemoveAttachments: Checked(_attachments),
            FlattenForms: Checked(_forms),
            RemoveLayers: Checked(_layers),
            RemoveJavaScript: Checked(_scripts),
            RemoveLinks: Checked(_links),
            RemoveBookmarks: Checked(_bookmarks));
        SaveCopy = Checked(_saveCopy);
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// IsChecked is a nullable bool, and comparing it to true treats an indeterminate (null) state
    /// as unchecked.
    /// </summary>
    private static bool Checked(CheckBox box) => box.IsChecked == true;

    /// <summary>
    /// Looks the key up in the application resources and falls back to the key itself when there is
    /// no application, no resource, or a resource that is not a string, so a missing translation
    /// shows the raw key.
    /// </summary>
    private static string L(string key) =>
        Application.Current?.TryFindResource(key) as string ?? key;
}
