/*
 * Shows a dialog that edits one imposition step of a PDF macro: a two-column grid of numeric
 * fields, a column of checkboxes and a source-box combo. The form is filled from the current
 * step's "preset" JSON setting, or from defaults that depend on the operation, and some operations
 * add their own fields. Apply reads the form back through BuildPreset and Build, which parse the
 * text with the current culture and call the matching PdfImpositionMacro factory, then publish the
 * result in Step. Load and save send the preset through JSON files. The _fields and _flags
 * dictionaries are keyed by fixed strings, so a key created in the constructor must match the one
 * read in BuildPreset, Build and LoadPreset.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using KillerPdf.Engine.Documents;
using KillerPDF.Controls;
using KillerPDF.Services;

namespace KillerPDF;

internal sealed class ProductionLayoutDialog : Window
{
    private readonly PdfMacroOperation _operation;
    /// <summary>
    /// Holds the preset name, which has no field on the form, so apply and save keep the name that
    /// came from the step or from a loaded file.
    /// </summary>
    private string _presetName;
    private readonly Dictionary<string, TextBox> _fields = new();
    private readonly Dictionary<string, CheckBox> _flags = new();
    private readonly ComboBox _sourceBox = new() { Style = UiKit.DarkComboStyle };

    /// <summary>
    /// Assigned only when Build succeeds on apply, just before DialogResult becomes true.
    /// </summary>
    internal PdfMacroStep Step { get; private set; }

    internal ProductionLayoutDialog(Window owner, PdfMacroOperation operation, PdfMacroStep? current = null)
    {
        _operation = operation;
        // With no stored preset the defaults give Poster 1 column and other operations 2, with 1
        // row. Following BuildPreset's argument order, 842 and 595 are the sheet width and height,
        // 18 the margin and 12 the gutter. Duplex is on only for saddle-stitch booklets, and
        // rotate-to-fit is on.
        var preset = current?.Settings?.TryGetValue("preset", out var json) == true
            ? PdfImpositionPreset.FromJson(json) : new(
                "Desktop", operation == PdfMacroOperation.Poster ? 1 : 2, 1, 842, 595,
                18, 12, operation == PdfMacroOperation.SaddleStitchBooklet, true);
        _presetName = preset.Name;

        Title = $"KillerPDF - {L(TitleKey(operation))}";
        // Seven base fields take four grid rows. StepAndRepeat and Poster each add two fields,
        // giving nine fields and five rows, so they get the taller window.
        Width = 800; Height = operation is PdfMacroOperation.StepAndRepeat or PdfMacroOperation.Poster ? 490 : 440; MinWidth = 700; MinHeight = 400;
        // Keeps the window inside the work area, but never below the 400 minimum height.
        MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height - 60);
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner, minimizable: true);
        var root = new DockPanel { Margin = new Thickness(20, 6, 20, 16) };

        var cancel = UiKit.Make(L("Str_Btn_Cancel"), false); cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        var apply = UiKit.Make(L("Str_Tf_Apply"), true); apply.IsDefault = true;
        // If Build throws, Safely shows the message and DialogResult stays unset, so the dialog
        // stays open for correction.
        apply.Click += (_, _) => Safely(() => { Step = Build(); DialogResult = true; });
        var buttons = new DockPanel { Margin = new Thickness(0, 16, 0, 0) };
        // The OK/cancel row docks right, so the load/save row added later takes the remaining
        // space on the left.
        var right = UiKit.ButtonRow(cancel, apply); DockPanel.SetDock(right, Dock.Right); buttons.Children.Add(right);
        DockPanel.SetDock(buttons, Dock.Bottom); root.Children.Add(buttons);

        var body = new Grid();
        body.ColumnDefinitions.Add(new() { Width = new GridLength(1.2, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new() { Width = new GridLength(28) });
        body.ColumnDefinitions.Add(new());
        var left = new StackPanel();
        var leftLabel = UiKit.GroupLabel(L("Str_Print_SecLayout")); leftLabel.Margin = new Thickness(0, 0, 0, 14);
        var inputs = new Grid();
        inputs.ColumnDefinitions.Add(new());
        inputs.ColumnDefinitions.Add(new() { Width = new GridLength(16) });
        inputs.ColumnDefinitions.Add(new());
        left.Children.Add(leftLabel);
        left.Children.Add(inputs);
        var flags = new StackPanel();
        var rightLabel = UiKit.GroupLabel(L("Str_Print_SecOutput")); rightLabel.Margin = new Thickness(0, 0, 0, 14);
        flags.Children.Add(rightLabel);
        Grid.SetColumn(flags, 2);
        body.Children.Add(left); body.Children.Add(flags);
        // The body scrolls because MaxHeight can clamp the window below the form's height.
        root.Children.Add(new ScrollViewer { Content = body, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        Field("columns", "Str_Production_Columns", preset.Columns);
        Field("rows", "Str_Production_Rows", preset.Rows);
        Field("width", "Str_Sign_Width", preset.SheetWidth, true);
        Field("height", "Str_Sign_Height", preset.SheetHeight, true);
        Field("margin", "Str_Print_Margins", preset.Margin, true);
        Field("gutter", "Str_Production_Gutter", preset.Gutter, true);
        Field("creep", "Str_Production_Creep", preset.CreepPerSheet, true);
        if (operation == PdfMacroOperation.SaddleStitchBooklet)
            Field("signaturePages", "Str_Production_Signature", Value("signaturePages", "0"));
        if (operation is PdfMacroOperation.StepAndRepeat or PdfMacroOperation.Poster)
            Field("sourcePage", "Str_AutoBookmarks_Page", int.Parse(
                Value("sourcePage", "0"), CultureInfo.InvariantCulture) + 1);
        if (operation == PdfMacroOperation.StepAndRepeat)
            Field("copyCount", "Str_Print_Copies", Value("copyCount", "1"));
        if (operation == PdfMacroOperation.Poster)
            Field("overlap", "Str_Production_Overlap",
                double.Parse(Value("overlap", "0"), CultureInfo.InvariantCulture), points: true);
        if (operation == PdfMacroOperation.ManualSequence)
        {
            var sequence = current?.Settings?.TryGetValue("pageSequence", out var sequenceJson) == true
                ? System.Text.Json.JsonSerializer.Deserialize<int?[]>(sequenceJson) ?? [] : [];
            Field("sequence", "Str_Production_Sequence",
                string.Join(",", sequence.Select(page => page.HasValue ? page + 1 : 0)));
        }
        Flag("duplex", "Str_Print_TwoSided", preset.Duplex);
        Flag("short", "Str_Production_BindingShort", preset.BindingEdge == PdfImpositionBindingEdge.ShortEdge);
        Flag("rotate", "Str_Production_Rotate", preset.RotateToFit);
        Flag("crop", "Str_Production_Marks", preset.IncludeCropMarks);
        Flag("register", "Str_Production_Registration", preset.IncludeRegistrationMarks);
        Flag("fold", "Str_Production_Fold", preset.IncludeFoldMarks);
        Flag("color", "Str_Production_ColorBars", preset.IncludeColorBars);
        Flag("info", "Str_Production_PageInfo", preset.IncludePageInformation);
        flags.Children.Add(UiKit.GroupLabel(L("Str_Production_SourceBox")));
        // SelectedIndex is cast to and from PdfImpositionSourceBox, so the item order must follow
        // that enum's values.
        _sourceBox.ItemsSource = new[] { L("Str_Crop_Apply"), L("Str_Repair_Bleed"), L("Str_Repair_Trim"), L("Str_Repair_Art") };
        _sourceBox.SelectedIndex = (int)preset.SourceBox; _sourceBox.Margin = new(0, 6, 0, 16);
        flags.Children.Add(_sourceBox);

        var load = UiKit.Make(L("Str_Merge_LoadProfile"), false);
        load.Click += (_, _) => Safely(() =>
        {
            var dialog = new FileDialog(FileDialogMode.Open) { Filter = "JSON|*.json", Title = L("Str_Merge_LoadProfile") };
            // LoadPreset updates only the preset-backed fields. Operation-specific fields such as
            // copies or overlap keep their current text.
            if (dialog.ShowDialog(this) == true) LoadPreset(PdfImpositionPreset.FromJson(File.ReadAllText(dialog.FileName)));
        });
        var save = UiKit.Make(L("Str_Merge_SaveProfile"), false);
        save.Click += (_, _) => Safely(() =>
        {
            // The preset is built before the file dialog opens, so bad input is reported without
            // asking for a file name.
            var preset = BuildPreset();
            var dialog = new FileDialog(FileDialogMode.Save) { Filter = "JSON|*.json", DefaultExt = "json", FileName = "layout.json", Title = L("Str_Merge_SaveProfile") };
            if (dialog.ShowDialog(this) == true)
                PdfEngineIntegration.WriteExchangeFile(dialog.FileName, Encoding.UTF8.GetBytes(preset.ToJson(true)));
        });
        var profileButtons = UiKit.ButtonRow(load, save);
        profileButtons.HorizontalAlignment = HorizontalAlignment.Left;
        buttons.Children.Add(profileButtons);

        Content = DialogFrame.Frame(this, owner, Title, Close, root);

        // Returns the raw setting string of the edited step, or the fallback when there is no
        // step, no settings or no such key.
        string Value(string name, string fallback) =>
            current?.Settings?.GetValueOrDefault(name) ?? fallback;

        void Field(string key, string labelKey, object value, bool points = false)
        {
            var label = L(labelKey) + (points ? " (pt)" : "");
            // Each field uses two grid rows (caption, then box) and alternates between columns 0
            // and 2, with column 1 as a spacer. Field 0 goes to row 0 column 0, field 1 to row 0
            // column 2, and field 2 to row 2 column 0. Rows are added only when a new left cell
            // starts.
            var index = _fields.Count; var row = index / 2 * 2; var column = index % 2 * 2;
            if (column == 0) { inputs.RowDefinitions.Add(new() { Height = GridLength.Auto }); inputs.RowDefinitions.Add(new() { Height = GridLength.Auto }); }
            var caption = UiKit.GroupLabel(label); caption.TextWrapping = TextWrapping.Wrap;
            Grid.SetRow(caption, row); Grid.SetColumn(caption, column); inputs.Children.Add(caption);
            // Formatted with the current culture so that D and I, which parse with the same
            // culture, read the text back.
            var box = UiKit.Field(); box.Text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? ""; box.Margin = new(0, 5, 0, 14);
            _fields[key] = box; Grid.SetRow(box, row + 1); Grid.SetColumn(box, column); AutomationProperties.SetName(box, label);
            inputs.Children.Add(box);
        }

        void Flag(string key, string label, bool value)
        {
            var box = UiKit.CheckBox(L(label)); box.IsChecked = value; box.Margin = new(0, 0, 0, 10);
            _flags[key] = box; flags.Children.Add(box);
        }
    }

    /// <summary>
    /// Any operation not listed falls to "NUp", matching the default branch in Build.
    /// </summary>
    internal static string TitleKey(PdfMacroOperation operation) => "Str_Production_" + operation switch
    {
        PdfMacroOperation.SaddleStitchBooklet => "Booklet",
        PdfMacroOperation.StepAndRepeat => "Repeat",
        PdfMacroOperation.CutStack => "CutStack",
        PdfMacroOperation.ManualSequence => "Manual",
        PdfMacroOperation.Poster => "Poster",
        _ => "NUp",
    };

    /// <summary>
    /// These throw on empty or non-numeric text. Inside Safely that becomes an error message, not a
    /// crash.
    /// </summary>
    private double D(string key) => double.Parse(_fields[key].Text, CultureInfo.CurrentCulture);
    private int I(string key) => int.Parse(_fields[key].Text, CultureInfo.CurrentCulture);
    private bool Flag(string key) => _flags[key].IsChecked == true;

    private PdfImpositionPreset BuildPreset() => new(_presetName, I("columns"), I("rows"),
        D("width"), D("height"), D("margin"), D("gutter"), Flag("duplex"), Flag("rotate"),
        Flag("crop"), Flag("register"), D("creep"), Flag("fold"), Flag("color"), Flag("info"),
        (PdfImpositionSourceBox)_sourceBox.SelectedIndex,
        Flag("short") ? PdfImpositionBindingEdge.ShortEdge : PdfImpositionBindingEdge.LongEdge);

    /// <summary>Strict dialog validation reports bad finishing input before the macro reaches the bridge.</summary>
    private PdfMacroStep Build()
    {
        // The shared preset fields are parsed first, so a bad common value is reported before the
        // operation-specific checks.
        var preset = BuildPreset();
        if (_operation == PdfMacroOperation.StepAndRepeat && I("copyCount") < 1)
            throw new ArgumentOutOfRangeException("copyCount");
        // This gives a localized message for an empty field. ReadSequence covers input made only
        // of commas, such as ",,", which also yields no entries.
        if (_operation == PdfMacroOperation.ManualSequence && string.IsNullOrWhiteSpace(_fields["sequence"].Text))
            throw new ArgumentException(L("Str_Production_Sequence"));
        return _operation switch
        {
            PdfMacroOperation.SaddleStitchBooklet => PdfImpositionMacro.BookletStep(preset, I("signaturePages")),
            PdfMacroOperation.StepAndRepeat => PdfImpositionMacro.StepAndRepeatStep(preset, I("sourcePage") - 1, I("copyCount")),
            PdfMacroOperation.CutStack => PdfImpositionMacro.CutStackStep(preset),
            PdfMacroOperation.Poster => PdfImpositionMacro.PosterStep(preset, I("sourcePage") - 1, D("overlap")),
            PdfMacroOperation.ManualSequence => PdfImpositionMacro.ManualSequenceStep(preset, ReadSequence()),
            _ => PdfImpositionMacro.NUpStep(preset),
        };
    }

    private int?[] ReadSequence()
    {
        // Reverses the display mapping: 0 becomes a null slot and n becomes n - 1, so "1,0,3"
        // yields [0, null, 2]. Negative numbers are not rejected here.
        var values = _fields["sequence"].Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(text => int.Parse(text, CultureInfo.CurrentCulture))
            .Select(page => page == 0 ? (int?)null : page - 1).ToArray();
        return values.Length == 0 ? throw new ArgumentException(L("Str_Production_Sequence")) : values;
    }

    private void LoadPreset(PdfImpositionPreset preset)
    {
        // Replaces the kept name so a later save or apply carries the loaded preset's name.
        _presetName = preset.Name;
        void Set(string key, object value) => _fields[key].Text = Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";
        Set("columns", preset.Columns); Set("rows", preset.Rows); Set("width", preset.SheetWidth);
        Set("height", preset.SheetHeight); Set("margin", preset.Margin); Set("gutter", preset.Gutter); Set("creep", preset.CreepPerSheet);
        _flags["duplex"].IsChecked = preset.Duplex; _flags["rotate"].IsChecked = preset.RotateToFit; _flags["crop"].IsChecked = preset.IncludeCropMarks;
        _flags["register"].IsChecked = preset.IncludeRegistrationMarks; _flags["fold"].IsChecked = preset.IncludeFoldMarks;
        _flags["color"].IsChecked = preset.IncludeColorBars; _flags["info"].IsChecked = preset.IncludePageInformation;
        _flags["short"].IsChecked = preset.BindingEdge == PdfImpositionBindingEdge.ShortEdge; _sourceBox.SelectedIndex = (int)preset.SourceBox;
    }

    private void Safely(Action action)
    {
        // Any exception is shown as a message with the localized failure text, and the dialog
        // stays open.
        try { action(); }
        catch (Exception exception) { KillerDialog.Show(this, $"{L("Str_DocumentTools_Failed")}\n{exception.Message}", "KillerPDF", icon: MessageBoxImage.None); }
    }

    /// <summary>
    /// Falls back to the key itself when the resource is missing or is not a string, so the UI
    /// never shows blank text.
    /// </summary>
    private static string L(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
