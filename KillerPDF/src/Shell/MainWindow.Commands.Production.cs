using System.Text.Json;
using System.Windows;
using KillerPDF.Controls;
using KillerPDF.Services;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using Colors = System.Windows.Media.Colors;

namespace KillerPDF.Shell;

/// <summary>
/// The production and form commands: data merge, production layouts and Bates numbers, macros,
/// form recognition, field borders, text-field presets and paragraph edits. Each opens its dialog
/// and hands the result to the engine; a change to the front document goes through
/// <see cref="SaveTempAndReload"/>, a run over other files ends in its report.
/// </summary>
internal sealed partial class MainWindow
{
    private static readonly PdfMacroOperation[] Layouts =
    [
        PdfMacroOperation.NUp, PdfMacroOperation.SaddleStitchBooklet, PdfMacroOperation.StepAndRepeat,
        PdfMacroOperation.CutStack, PdfMacroOperation.ManualSequence, PdfMacroOperation.Poster,
    ];

    /// <summary>Fills the front document, as the template, once for each record of a CSV or JSON
    /// file, into a chosen folder.</summary>
    private void ShowDataMerge()
    {
        if (_viewer.Active is not { } session) return;
        var data = new FileDialog(FileDialogMode.Open) { Title = Loc("Str_DocumentTools_DataMerge"), Filter = "CSV, JSON|*.csv;*.json" };
        if (data.ShowDialog(this) != true) return;
        string outputName = Path.GetFileName(session.OriginalFile);
        AttemptCommand(() =>
        {
            var records = PdfDataMergeWorkflow.ReadRecords(data.FileName);
            var dialog = new DataMergeDialog(this, session.Parsed, records, outputName);
            if (dialog.ShowDialog() != true || PickOutputFolder() is not { } folder) return;
            var plan = PdfDataMergeWorkflow.CreatePlan(session.Parsed, records, outputName, dialog.Profile);
            var report = PdfDataMergeWorkflow.Run(new(plan, [.. plan.OutputFileNames.Select(name => Path.Combine(folder, name))]),
                session.Parsed, dialog.OutputMode);
            ShowRunReport(Loc("Str_DocumentTools_DataMerge"), LocalizedReports.DataMerge(report, Loc));
        });
    }

    /// <summary>Lays the front document's pages out on sheets: the layout chosen, then its settings.</summary>
    private void ShowProductionLayouts()
    {
        if (_viewer.Active is null) return;
        int chosen = PickFromList(Loc("Str_DocumentTools_ProductionLayouts"), [.. Layouts.Select(layout => Loc(ProductionLayoutDialog.TitleKey(layout)))]);
        if (chosen < 0) return;
        var dialog = new ProductionLayoutDialog(this, Layouts[chosen]);
        if (dialog.ShowDialog() == true) RunStep(dialog.Step, samePages: false);
    }

    /// <summary>Numbers the front document's pages.</summary>
    private void BatesNumbers()
    {
        if (_viewer.Active is null) return;
        var dialog = new BatesBatchDialog(this);
        if (dialog.ShowDialog() == true) RunStep(dialog.Step, samePages: true);
    }

    /// <summary>Runs one macro step over the front document through the engine's dispatcher.</summary>
    private void RunStep(PdfMacroStep step, bool samePages) => ChangeFrontDocument(samePages, source =>
    {
        var output = new PdfMacroDispatcher([]).Run(new PdfMacro(step.Operation.ToString(), [step]), source, null);
        return output.Succeeded ? output.Data.ToArray() : throw new InvalidOperationException(output.Error);
    });

    /// <summary>
    /// The stored macros: one is chosen or a new one named, its steps edited or added one at a time
    /// (each change is stored at once), then it runs over chosen PDFs into a chosen folder.
    /// </summary>
    private void ShowMacros()
    {
        var store = new PdfMacroStore();
        var stored = store.LoadAll();
        int chosen = PickFromList(Loc("Str_DocumentTools_Macros"), [.. stored.Select(macro => macro.Name), Loc("Str_Macro_New")]);
        if (chosen < 0) return;
        var macro = chosen < stored.Count ? stored[chosen] : null;
        if (macro is null)
        {
            var name = new DocumentValuesDialog(this, Loc("Str_Macro_New"), (Loc("Str_Attachment_Name"), ""));
            if (name.ShowDialog() != true || name.Values[0].Length == 0) return;
            macro = new PdfMacro(name.Values[0], []);
        }
        string Title(PdfMacroOperation operation) => Loc(MacroStepEditor.TitleKey(operation));
        // The operations the editor has a title for; nothing here runs the others (crop, page numbers,
        // placeholders, backgrounds, decorations).
        var operations = Enum.GetValues<PdfMacroOperation>().Distinct().Where(operation => operation == PdfMacroOperation.NUp
            || MacroStepEditor.TitleKey(operation) != MacroStepEditor.TitleKey(PdfMacroOperation.NUp)).ToArray();
        while (true)
        {
            // The steps, then "add a step" and "run".
            int index = PickFromList(macro.Name, [.. macro.Steps.Select(step => Title(step.Operation)), Loc("Str_Macro_AddStep"), Loc("Str_Run")]);
            if (index < 0) return;
            if (index > macro.Steps.Count) break;
            int added = index < macro.Steps.Count ? -1 : PickFromList(Loc("Str_Macro_AddStep"), [.. operations.Select(Title)]);
            // A stored setting the editor cannot read is told, not thrown.
            PdfMacroStep? edited = null;
            AttemptCommand(() => edited = index < macro.Steps.Count ? MacroStepEditor.Edit(this, macro.Steps[index])
                : added >= 0 ? MacroStepEditor.Edit(this, new PdfMacroStep(operations[added])) : null);
            if (edited is null) continue;
            macro = macro with { Steps = [.. macro.Steps.Take(index), edited, .. macro.Steps.Skip(index + 1)] };
            AttemptCommand(() => store.Save(macro));
        }
        RunMacro(macro);
    }

    /// <summary>Runs the macro over chosen PDFs, writes what it made into a chosen folder and shows
    /// the run's report. Values handed on by a file's steps reach the next (Bates numbers go on).</summary>
    private void RunMacro(PdfMacro macro)
    {
        var inputs = new FileDialog(FileDialogMode.Open) { Title = macro.Name, Filter = "PDF|*.pdf", Multiselect = true };
        if (inputs.ShowDialog(this) != true || PickOutputFolder() is not { } folder) return;
        AttemptCommand(() =>
        {
            var sources = inputs.FileNames;
            // Refuses names that would clash or replace a source before anything runs.
            PdfMacroExportFiles.Plan(macro, sources.Select(source => Path.Combine(folder, Path.GetFileName(source))), sources);
            var report = WatchedFolderHost.CreateDispatcher(App.MakeImportDirectory())
                .Run(macro, [.. sources.Select(source => ((ReadOnlyMemory<byte>)File.ReadAllBytes(source), (string?)Path.GetFileName(source)))]);
            foreach (var output in report.Results.SelectMany(result => result.Outputs ?? []).SelectMany(PdfMacroExportFiles.Expand).Where(output => output.Succeeded))
                AtomicFileOutput.Write(Path.Combine(folder, Path.GetFileName(output.OutputFileName!)), output.Data.ToArray());
            ShowRunReport(Loc("Str_DocumentTools_Macros"), LocalizedReports.MacroRun(report, operation => Loc(MacroStepEditor.TitleKey(operation)), Loc));
        });
    }

    /// <summary>Finds the blanks of the front document's pages and adds the fields accepted.</summary>
    private void RecognizeFormFields()
    {
        if (_viewer.Active is not { } session) return;
        AttemptCommand(() =>
        {
            var dialog = new FormRecognitionReviewDialog(this, session.Parsed, PdfFormRecognitionReview.Recognize(session.Parsed));
            // The dialog tries the fields on the document shown and keeps only the decisions,
            // which are applied again to the working copy.
            if (dialog.ShowDialog() == true) ChangeFrontDocument(true, source => dialog.Result.ApplyAccepted(PdfDocument.Open(source)));
        });
    }

    /// <summary>The border of a text or choice field of the front document: from the palette after
    /// choosing the field, or from the viewer's form-field context with the field it is on.</summary>
    internal void EditFieldBorder(string fieldName)
    {
        // No reader gives the field's present border, so the dialog starts from none.
        var dialog = new FieldBorderDialog(this, null, 1, PdfFormFieldBorderStyle.Solid, Colors.White);
        if (dialog.ShowDialog() != true) return;
        var color = new PdfRgbColor(dialog.BorderColor.R / 255.0, dialog.BorderColor.G / 255.0, dialog.BorderColor.B / 255.0);
        ChangeFrontDocument(true, source => PdfFormFiller.SetBorder(PdfDocument.Open(source), fieldName, color, dialog.BorderWidth, dialog.BorderStyle));
    }

    private void PickFieldBorder()
    {
        if (_viewer.Active is not { } session) return;
        var fields = PdfFormDataExporter.Export(session.Parsed).Fields;
        int chosen = PickFromList(Loc("Str_Merge_Target"), [.. fields.Select(field => field.Name)]);
        if (chosen >= 0) EditFieldBorder(fields[chosen].Name);
    }

    /// <summary>The stored text-field presets, renamed, reordered or removed; with
    /// <paramref name="pending"/> (a field's look, from the viewer's form-field context) saved as a
    /// new one.</summary>
    internal void ManageTextFieldPresets(PdfTextFieldPreset? pending = null) => AttemptCommand(() =>
    {
        var store = new TextFieldPresetStore();
        var dialog = new TextFieldPresetsDialog(this, store.Load(), pending);
        dialog.ShowDialog();
        if (dialog.Saved) store.Save(dialog.Result);
    });

    /// <summary>Rewrites a paragraph of the front document: from the palette on the current page,
    /// or from the viewer's text tool with the page point clicked.</summary>
    internal void EditParagraph(int pageIndex, Point? pagePoint = null)
    {
        if (_viewer.Active is not { } session) return;
        AttemptCommand(() =>
        {
            var dialog = new ParagraphEditDialog(this, session.Parsed, pageIndex, 1, pagePoint);
            dialog.ShowDialog();
            // Apply closes the dialog with the plan set; any other way out leaves it unset.
            if (dialog.Result is { } plan)
                ChangeFrontDocument(true, source => PdfParagraphEditor.Apply(PdfDocument.Open(source), plan), plan.PageIndex);
        });
    }

    /// <summary>Rewrites the front document with what <paramref name="change"/> makes of the bytes
    /// of its plain working copy.</summary>
    private void ChangeFrontDocument(bool samePages, Func<byte[], byte[]> change, int? page = null) =>
        SaveTempAndReload(samePages, samePages, path => File.WriteAllBytes(path, change(File.ReadAllBytes(path))), selectedPageAfterReload: page);

    /// <summary>The index of the label chosen from a list; -1 when none is.</summary>
    private int PickFromList(string title, IEnumerable<string> labels)
    {
        var dialog = new DocumentListDialog(this, title, labels);
        return dialog.ShowDialog() == true ? dialog.SelectedIndex : -1;
    }

    private string? PickOutputFolder()
    {
        var picker = new FileDialog(FileDialogMode.Folder) { Title = Loc("Str_Picker_SelectFolder"), AcceptHighlightedFolder = true };
        return picker.ShowDialog(this) == true ? picker.FileName : null;
    }

    /// <summary>A run's report, read only.</summary>
    private void ShowRunReport(string title, string report) =>
        new ImportReviewDialog(this, title, report, null, Loc("Str_DocumentTools_Close")).ShowDialog();

    /// <summary>Runs <paramref name="work"/>; what stops it is told in a message.</summary>
    private void AttemptCommand(Action work)
    {
        try
        {
            work();
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidOperationException
            or InvalidDataException or ArgumentException or JsonException or FormatException or NotSupportedException)
        {
            KillerDialog.Show(this, Loc("Str_DocumentTools_Failed") + "\n" + failure.Message, Program.AppName, icon: MessageBoxImage.Warning);
        }
    }
}
