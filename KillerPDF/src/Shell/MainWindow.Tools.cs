using System.Windows;
using System.Windows.Controls;
using KillerPDF.Controls;
using KillerPDF.Features;
using KillerPDF.Services;

namespace KillerPDF.Shell;

/// <summary>
/// The window's side of the edit tools: their commands, the options bar of the chosen tool over
/// the pages (<see cref="ToolOptionsDock"/>), undo checkpoints for markup changes, the file edits
/// the tools ask for, pictures, signatures and find and replace.
/// </summary>
internal sealed partial class MainWindow
{
    private readonly ToolOptionsDock _toolDock = new();

    private void InitializeTools()
    {
        _toolDock.Document = _viewer;
        _viewer.MarkupChanging = session =>
        {
            // Markup lives beside the file: a checkpoint of it keeps the working file as it is,
            // unless that is the user's own file, which a save may overwrite.
            var entry = session.Path == session.OriginalFile ? Checkpoint(session) : new UndoEntry(session.Path, session.Page, session.Snapshot());
            UndoHistoryBudget.PushBounded(session.Undo, entry, item => new FileInfo(item.File).Length, 50, 1L << 30);
            session.Redo.Clear();
            if (!session.Dirty) session.Unchanged = entry;
        };
        _viewer.MarksChanged += MarkThumbnails;
        _viewer.EditFile = edit => SaveTempAndReload(true, true, edit);
        _viewer.RunCommand = Run;
        _viewer.FieldBorder = EditFieldBorder;
        _viewer.FieldPreset = preset => ManageTextFieldPresets(preset);
        _viewer.ToolChanged += () => _toolDock.Bar = _viewer.OptionsBar(Loc("Str_CustomizeToolbar_More"))!;
    }

    /// <summary>Chooses a tool; choosing the tool in hand puts it down.</summary>
    private void SetTool(EditTool tool)
    {
        if (_viewer.Active is null) return;
        _viewer.ChooseTool(_viewer.Tool == tool ? null : tool);
    }

    private void PlacePicture()
    {
        if (_viewer.Active is null) return;
        var picker = new FileDialog(FileDialogMode.Open)
        {
            Title = Loc("Str_Tool_Picture"), Filter = Loc("Str_Tool_Picture") + "|*.pdf;" + string.Join(";", ImagesToPdfPlan.Extensions.Select(extension => "*" + extension)),
        };
        if (picker.ShowDialog(this) != true) return;
        try
        {
            _viewer.PlacePicture(picker.FileNames[0]);
        }
        catch (Exception failure) when (failure is IOException or FormatException or NotSupportedException or InvalidDataException or InvalidOperationException)
        {
            KillerDialog.Show(this, string.Format(Loc("Str_Open_Failed"), Path.GetFileName(picker.FileNames[0]), failure.Message), Program.AppName, icon: MessageBoxImage.Warning);
        }
    }

    /// <summary>Find and replace over the front document: each line holding a match is covered and
    /// written again, as a pair of marks that stays editable.</summary>
    private void ShowReplace()
    {
        if (_viewer.Active is not { } session) return;
        if (!session.Access.MayModify)
        {
            UnlockOwnerRestrictions(session, "Str_Edit_ReadOnly", UnlockPurpose.Edit);
            return;
        }
        var find = UiKit.Field(300);
        find.Text = _findBox.Text;
        var replace = UiKit.Field(300);
        var matchCase = UiKit.CheckBox(Loc("Str_RedactFind_MatchCase"));
        var wholeWord = UiKit.CheckBox(Loc("Str_Tool_WholeWord"));
        var dialog = new Window { Title = Program.AppName + " - " + Loc("Str_Tool_Replace") };
        DialogFrame.Configure(dialog, this, sizeToContent: true);
        var run = UiKit.Make(Loc("Str_Tool_Replace"), primary: true);
        run.IsDefault = true;
        run.Click += (_, _) => dialog.DialogResult = find.Text.Length > 0;
        var cancel = UiKit.Make(Loc("Str_Btn_Cancel"));
        cancel.IsCancel = true;
        var body = new StackPanel { Margin = new Thickness(20, 6, 20, 16) };
        body.Children.Add(UiKit.GroupLabel(Loc("Str_RedactFind_Query")));
        body.Children.Add(find);
        body.Children.Add(UiKit.GroupLabel(Loc("Str_Tool_ReplaceWith")));
        body.Children.Add(replace);
        body.Children.Add(matchCase);
        body.Children.Add(wholeWord);
        body.Children.Add(DialogParts.Footer(cancel, run));
        dialog.Content = DialogFrame.Frame(dialog, this, dialog.Title, dialog.Close, body);
        dialog.Loaded += (_, _) => find.Focus();
        if (dialog.ShowDialog() != true) return;
        int lines = _viewer.ReplaceText(find.Text, replace.Text, matchCase.IsChecked == true, wholeWord.IsChecked == true);
        _status.Text = string.Format(Loc("Str_Tool_Replaced"), lines);
    }
}
