/*
 * Builds a data-merge profile for a PDF form template from a set of records. The constructor
 * collects source column names from the records and target field names from the template's
 * exported form fields. It also seeds the field mappings from an automatically created plan. Field
 * mappings and image mappings live in two separate lists, which the list box shows as one combined
 * list with all fields first and then all images. Every toolbar and footer action runs through
 * Safely, so any exception shows an error dialog and leaves the window open. Run validates the
 * built profile by creating a plan from it, and only then publishes Profile and closes.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using KillerPdf.Engine.Documents;
using KillerPDF.Controls;
using KillerPDF.Services;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using Label = System.Windows.Controls.Label;
using ListBox = System.Windows.Controls.ListBox;
using MessageBox = System.Windows.MessageBox;

namespace KillerPDF;

/// <summary>Keyboard-accessible mapping and profile editor.</summary>
internal sealed class DataMergeDialog : Window
{
    private readonly PdfDocument _template;
    private readonly string[] _sources;
    private readonly string[] _targets;
    private readonly ListBox _list = new();
    private readonly CheckBox _flatten;
    /// <summary>
    /// The list box shows these mappings first and the images after them, so a combined index below
    /// _mappings.Count points here and any other index points into _images at index -
    /// _mappings.Count.
    /// </summary>
    private List<PdfDataMergeFieldMapping> _mappings = [];
    private List<PdfDataMergeImageMapping> _images = [];
    private string? _conditionField;
    private string? _conditionValue;
    /// <summary>
    /// Only ImportProfile assigns this; otherwise the enum's default value is written into every
    /// built profile.
    /// </summary>
    private PdfMissingMergeValueBehavior _missing;
    private string _name = L("Str_DocumentTools_DataMerge");
    /// <summary>
    /// An empty string stands for the built-in output file name token; BuildProfile and
    /// ImportProfile convert between the two forms.
    /// </summary>
    private string _output = "";

    /// <summary>
    /// Stays unassigned until Run's validation succeeds, so read it only after the dialog returns
    /// true.
    /// </summary>
    internal PdfDataMergeProfile Profile { get; private set; } = null!;
    /// <summary>
    /// Only an explicit check selects Flatten; an unchecked or indeterminate box gives Fields.
    /// </summary>
    internal PdfDataMergeOutputMode OutputMode => _flatten.IsChecked == true
        ? PdfDataMergeOutputMode.Flatten
        : PdfDataMergeOutputMode.Fields;

    internal DataMergeDialog(Window owner, PdfDocument template,
        IReadOnlyList<IReadOnlyDictionary<string, string>> records, string outputName)
    {
        _template = template;
        // Column names are merged across all records and deduplicated without regard to case, so
        // "Name" in one record and "name" in another give a single entry, then sorted.
        _sources = records.SelectMany(record => record.Keys)
            .Distinct(StringComparer.OrdinalIgnoreCase).Order().ToArray();
        _targets = PdfFormDataExporter.Export(template).Fields.Select(item => item.Name).ToArray();
        try
        {
            // If no automatic plan can be made (InvalidOperationException), the dialog starts with
            // an empty mapping list instead of failing to open.
            _mappings = PdfDataMergeWorkflow.CreatePlan(template, records, outputName).Profile.Mappings
                .ToList();
        }
        catch (InvalidOperationException)
        {
        }

        Title = $"KillerPDF - {L("Str_DocumentTools_DataMerge")}";
        Width = 850; Height = 560; MinWidth = 650; MinHeight = 380;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner, resizable: true);

        var root = new DockPanel { Margin = new Thickness(20, 6, 20, 16) };
        var top = DialogParts.Header(L("Str_DocumentTools_DataMerge"),
            IconAction("Str_Merge_AddField", 0xE710, AddField),
            IconAction("Str_Merge_AddImage", 0xEB9F, AddImage),
            IconAction("Str_Redact_Properties", 0xE713, EditSelected),
            IconAction("Str_Portfolio_Remove", 0xE711, RemoveSelected),
            IconAction("Str_Merge_LoadProfile", 0xE896, ImportProfile),
            IconAction("Str_Merge_SaveProfile", 0xE898, ExportProfile));
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        _flatten = UiKit.CheckBox(L("Str_FormTools_Flatten"));
        var profile = DialogParts.LabeledAction("Str_Merge_Profile", 0xE713, (_, _) => Safely(EditProfile));
        var cancel = UiKit.Make(L("Str_Btn_Cancel"), false); cancel.IsCancel = true;
        cancel.Click += (_, _) => Close();
        var ok = UiKit.Make(L("Str_Run"), true); ok.IsDefault = true;
        // Run rebuilds the plan with the user's profile purely as validation; if that throws,
        // Safely reports it, Profile stays unassigned and the dialog stays open.
        ok.Click += (_, _) => Safely(() =>
        {
            var built = BuildProfile();
            PdfDataMergeWorkflow.CreatePlan(template, records, outputName, built);
            Profile = built;
            DialogResult = true;
        });
        var bottom = DialogParts.Footer([cancel, ok], _flatten, profile);
        DockPanel.SetDock(bottom, Dock.Bottom);
        root.Children.Add(bottom);

        AutomationProperties.SetName(_list, L("Str_DocumentTools_DataMerge"));
        root.Children.Add(DialogParts.Well(_list));
        Refresh();
        Content = DialogFrame.Frame(this, owner, Title, Close, root);
    }

    private Button IconAction(string key, int glyph, Action action) =>
        DialogParts.IconAction(key, glyph, (_, _) => Safely(action));

    /// <summary>
    /// Rebuilds the combined list and clamps the requested selection into range. For example, with
    /// three items removing the last one calls Refresh(2), which selects index 1; with no items it
    /// selects -1.
    /// </summary>
    private void Refresh(int selected = 0)
    {
        _list.ItemsSource = _mappings.Select(item => $"{item.SourceField} > {item.TargetField}")
            .Concat(_images.Select(item => $"{item.SourceField} > {L("Str_Repair_Figure")} ({L("Str_AutoBookmarks_Page")} {item.PageIndex + 1})"))
            .ToArray();
        _list.SelectedIndex = _list.Items.Count == 0 ? -1 : Math.Clamp(selected, 0, _list.Items.Count - 1);
    }

    /// <summary>
    /// Returns the chosen index, or -1 when the picker is cancelled, so callers treat a negative
    /// result as abort.
    /// </summary>
    private int Select(string titleKey, IEnumerable<string> labels, int selected = 0)
    {
        var dialog = new DocumentListDialog(this, L(titleKey), labels, false) { SelectedIndex = selected };
        return dialog.ShowDialog() == true ? dialog.SelectedIndex : -1;
    }

    private void AddField()
    {
        int source = Select("Str_Merge_Source", _sources);
        if (source < 0) return;
        // The placeholder choice is appended after the real targets, so picking it yields an index
        // equal to _targets.Length, which the next check detects.
        int target = Select("Str_Merge_Target", _targets.Concat([L("Str_Merge_Placeholder")]));
        if (target < 0) return;
        string name; var kind = PdfDataMergeTargetKind.ExistingField;
        if (target == _targets.Length)
        {
            var dialog = new DocumentValuesDialog(this, L("Str_Merge_Placeholder"), ((L("Str_Attachment_Name")), ""));
            if (dialog.ShowDialog() != true) return;
            name = dialog.Values[0]; kind = PdfDataMergeTargetKind.Placeholder;
        }
        else name = _targets[target];
        // Cancelling at any later step discards the new mapping, and nothing is added.
        var mapping = EditMapping(new(_sources[source], name, null, targetKind: kind));
        if (mapping is null) return;
        _mappings.Add(mapping); Refresh(_mappings.Count - 1);
    }

    private PdfDataMergeFieldMapping? EditMapping(PdfDataMergeFieldMapping mapping)
    {
        // The chosen list index is cast straight to PdfDataMergeValueKind, and the current kind's
        // value preselects the entry, so this list must follow the enum's numeric order.
        int kind = Select("Str_Merge_ValueKind", [L("Str_Replace_Text"), L("Str_Merge_Number"), L("Str_Merge_Date")], (int)mapping.ValueKind);
        if (kind < 0) return null;
        var dialog = new DocumentValuesDialog(this, $"{mapping.SourceField} > {mapping.TargetField}",
            (L("Str_Merge_Default"), mapping.DefaultValue ?? ""), (L("Str_Merge_Format"), mapping.Format ?? ""),
            (L("Str_Merge_Culture"), mapping.CultureName ?? ""),
            (L("Str_Merge_ConditionField"), mapping.IncludeWhenField ?? ""),
            (L("Str_Merge_ConditionValue"), mapping.IncludeWhenValue ?? ""));
        if (dialog.ShowDialog() != true) return null;
        var values = dialog.Values;
        // Blank inputs are stored as null through Null rather than as empty strings.
        return mapping with
        {
            ValueKind = (PdfDataMergeValueKind)kind,
            DefaultValue = Null(values[0]), Format = Null(values[1]), CultureName = Null(values[2]),
            IncludeWhenField = Null(values[3]), IncludeWhenValue = Null(values[4])
        };
    }

    private void AddImage()
    {
        int source = Select("Str_Merge_Source", _sources);
        if (source < 0) return;
        // A new image starts from fixed placement values that the user then edits in EditImage.
        var image = EditImage(new(_sources[source], 0, 18, 18, 100, 100));
        if (image is null) return;
        _images.Add(image);
        // Images follow all field mappings in the combined list, so the new image is the last
        // item.
        Refresh(_mappings.Count + _images.Count - 1);
    }

    private PdfDataMergeImageMapping? EditImage(PdfDataMergeImageMapping image)
    {
        // Numbers are shown and later parsed with the same current culture, so a value such as
        // 12.5 round-trips as "12,5" under a comma-decimal culture.
        static string N(double number) => number.ToString(CultureInfo.CurrentCulture);
        var dialog = new DocumentValuesDialog(this, L("Str_Merge_AddImage"),
            (L("Str_AutoBookmarks_Page"), (image.PageIndex + 1).ToString(CultureInfo.CurrentCulture)),
            ("X (pt)", N(image.X)), ("Y (pt)", N(image.Y)),
            (L("Str_Sign_Width") + " (pt)", N(image.Width)), (L("Str_Sign_Height") + " (pt)", N(image.Height)),
            (L("Str_Merge_Default"), image.DefaultValue ?? ""),
            (L("Str_Merge_ConditionField"), image.IncludeWhenField ?? ""),
            (L("Str_Merge_ConditionValue"), image.IncludeWhenValue ?? ""));
        if (dialog.ShowDialog() != true) return null;
        var values = dialog.Values;
        // A non-numeric entry makes int.Parse or double.Parse throw a FormatException, which
        // Safely reports; the mapping being edited stays unchanged.
        double D(int index) => double.Parse(values[index], CultureInfo.CurrentCulture);
        // The page is entered 1-based and stored 0-based. It must fall within the template's page
        // count, so a three-page template accepts 1 to 3 and anything else throws.
        int page = int.Parse(values[0], CultureInfo.CurrentCulture) - 1;
        if (page < 0 || page >= PdfPageBoxInformation.Read(_template).Count) throw new ArgumentOutOfRangeException(nameof(page));
        return image with
        {
            PageIndex = page, X = D(1), Y = D(2), Width = D(3), Height = D(4),
            DefaultValue = Null(values[5]), IncludeWhenField = Null(values[6]), IncludeWhenValue = Null(values[7])
        };
    }

    private void EditSelected()
    {
        int index = _list.SelectedIndex;
        // Nothing is selected when the list is empty, and then there is nothing to edit.
        if (index < 0) return;
        if (index < _mappings.Count)
        {
            var mapping = EditMapping(_mappings[index]);
            if (mapping is not null) _mappings[index] = mapping;
        }
        else
        {
            // Selections past the field mappings are converted back to an index into _images.
            var image = EditImage(_images[index - _mappings.Count]);
            if (image is not null) _images[index - _mappings.Count] = image;
        }
        Refresh(index);
    }

    private void RemoveSelected()
    {
        int index = _list.SelectedIndex;
        if (index < 0) return;
        if (index < _mappings.Count) _mappings.RemoveAt(index);
        else _images.RemoveAt(index - _mappings.Count);
        // Keeps the selection at the removed position; Refresh clamps it when the last item was
        // removed.
        Refresh(index);
    }

    private void EditProfile()
    {
        var dialog = new DocumentValuesDialog(this, L("Str_Merge_Profile"),
            (L("Str_Attachment_Name"), _name), (L("Str_Merge_OutputTemplate"), _output),
            (L("Str_Merge_ConditionField"), _conditionField ?? ""), (L("Str_Merge_ConditionValue"), _conditionValue ?? ""));
        if (dialog.ShowDialog() != true) return;
        _name = dialog.Values[0]; _output = dialog.Values[1];
        _conditionField = Null(dialog.Values[2]); _conditionValue = Null(dialog.Values[3]);
    }

    /// <summary>
    /// An empty output template is replaced by the output file name token so the profile always
    /// carries a template.
    /// </summary>
    private PdfDataMergeProfile BuildProfile() => new(_name, _mappings,
        _output.Length == 0 ? "{{__KillerPDFOutputFileName}}" : _output, _missing,
        _images, _conditionField, _conditionValue);

    private void ImportProfile()
    {
        var picker = new FileDialog(FileDialogMode.Open) { Title = L("Str_Merge_Profile"), Filter = "JSON|*.json" };
        if (picker.ShowDialog(this) != true) return;
        // Reading or parsing happens before any field is assigned, so a bad file leaves the
        // current state unchanged and Safely shows the error.
        var profile = PdfDataMergeProfile.FromJson(File.ReadAllText(picker.FileName));
        _name = profile.Name; _mappings = profile.Mappings.ToList(); _images = profile.ImageMappings.ToList();
        // The built-in token is shown as blank again, matching what BuildProfile expects.
        _output = profile.OutputFileNameTemplate == "{{__KillerPDFOutputFileName}}" ? "" : profile.OutputFileNameTemplate;
        _conditionField = profile.IncludeWhenField; _conditionValue = profile.IncludeWhenValue; _missing = profile.MissingValueBehavior;
        Refresh();
    }

    private void ExportProfile()
    {
        // The profile is built from the current editor state before the save picker opens.
        var profile = BuildProfile();
        var picker = new FileDialog(FileDialogMode.Save) { Title = L("Str_Merge_Profile"), Filter = "JSON|*.json", DefaultExt = "json", FileName = "merge-profile.json" };
        if (picker.ShowDialog(this) != true) return;
        PdfEngineIntegration.WriteExchangeFile(picker.FileName, System.Text.Encoding.UTF8.GetBytes(profile.ToJson(true)));
    }

    private void Safely(Action action)
    {
        try { action(); }
        catch (Exception exception)
        {
            // A missing-columns failure gets its own localized message; every other exception
            // shows its own Message.
            string message = exception is DataMergeNoColumnsException
                ? L("Str_DataMerge_NoColumns") : exception.Message;
            KillerDialog.Show(this, L("Str_DataMerge_Failed") + "\n" + message, "KillerPDF",
                MessageBoxButton.OK, MessageBoxImage.None);
        }
    }
    /// <summary>
    /// Only an exactly empty string becomes null; whitespace-only text is kept.
    /// </summary>
    private static string? Null(string text) => text.Length == 0 ? null : text;
    /// <summary>
    /// Falls back to the key itself when the resource is missing or is not a string, so unlocalized
    /// text still shows something.
    /// </summary>
    private static string L(string key) => Application.Current.TryFindResource(key) as string ?? key;
}
