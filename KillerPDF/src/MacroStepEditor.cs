/*
 * Turns one macro step into a settings editor, with Edit choosing what to ask by the step's
 * operation. Layout, Bates and structured-export steps go to their own dialogs; the OCR, resize,
 * rename and watermark steps go through a chain of pick lists (Pick) and values dialogs (Ask).
 * Every prompt opens on the step's stored setting, read through S, or on a fallback. Answers go
 * into a copied dictionary that becomes the returned step only once every prompt is confirmed.
 * Cancelling anywhere yields null, and an operation with no case comes back unchanged.
 */
using KillerPdf.Engine.Documents;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using Control = System.Windows.Controls.Control;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using System.Windows.Controls;
using System.Linq;
using System.Globalization;
using KillerPDF.Controls;
using KillerPDF.Services;

namespace KillerPDF;

internal static class MacroStepEditor
{
    /// <summary>
    /// Maps an operation to the resource key of its dialog title; operations not listed, such as
    /// the layout ones, take whatever ProductionLayoutDialog.TitleKey gives.
    /// </summary>
    internal static string TitleKey(PdfMacroOperation operation) => operation switch
    {
        PdfMacroOperation.OcrIfNeeded => "Str_Lbl_Ocr",
        PdfMacroOperation.Compress => "Str_Reduce_Title",
        PdfMacroOperation.ColorMode => "Str_Tf_ColorMode",
        PdfMacroOperation.ResizePage => "Str_Tf_ResizePage",
        PdfMacroOperation.ApplyWatermark => "Str_Stamp_SecWatermark",
        PdfMacroOperation.ApplyHeaderFooter => "Str_Stamp_SecNumbers",
        PdfMacroOperation.DataMerge => "Str_DocumentTools_DataMerge",
        PdfMacroOperation.NavigationAudit => "Str_DocumentTools_NavigationAudit",
        PdfMacroOperation.RemoveUnsafeNavigation => "Str_Navigation_RemoveUnsafe",
        PdfMacroOperation.RemoveUnresolvedNavigation => "Str_Navigation_RemoveUnresolved",
        PdfMacroOperation.AttachmentAudit => "Str_Watch_AuditAttachments",
        PdfMacroOperation.RemoveAttachments => "Str_Watch_RemoveAttachments",
        PdfMacroOperation.FlattenLayers => "Str_Watch_FlattenLayers",
        PdfMacroOperation.AutoBookmarks => "Str_DocumentTools_AutoBookmarks",
        PdfMacroOperation.InsertToc => "Str_DocumentTools_InsertToc",
        PdfMacroOperation.Redact => "Str_Lbl_Redact",
        PdfMacroOperation.FlattenForms => "Str_Lbl_Flatten",
        PdfMacroOperation.EditLayers => "Str_DocumentTools_EditLayers",
        PdfMacroOperation.EditPortfolio => "Str_DocumentTools_EditPortfolio",
        PdfMacroOperation.Preflight => "Str_DocumentTools_Preflight",
        PdfMacroOperation.PageLabels => "Str_DocumentTools_PageLabels",
        PdfMacroOperation.BatesRename => "Str_Ctx_BmRename",
        PdfMacroOperation.ExportDocuments => "Str_ExportDoc_Suffix",
        PdfMacroOperation.EditAttachments => "Str_DocumentTools_EditAttachments",
        PdfMacroOperation.Save => "Str_Btn_Save",
        PdfMacroOperation.DocumentNumberOverlay => "Str_Production_Bates",
        _ => ProductionLayoutDialog.TitleKey(operation)
    };

    /// <summary>
    /// Edits the settings of one step; null when the user cancels. Layout and Bates steps open
    /// their own dialogs and the structured export its picker; the others ask in a values dialog
    /// and pick lists, each opening on the step's current setting. A step the app reads no
    /// settings for comes back as it is.
    /// </summary>
    internal static PdfMacroStep? Edit(Window owner, PdfMacroStep step)
    {
        var a = new StepContext { step = step, owner = owner };
        // Copying leaves the caller's step untouched: answers land here and reach a new step only
        // at the end, so a cancel or unreadable number, which returns null, drops any partial
        // writes. A null Settings starts an empty copy.
        var settings = new Dictionary<string, string>(step.Settings ?? new Dictionary<string, string>());
        // A fresh StampSpec only supplies the watermark defaults shown when the step has no value
        // yet.
        var spec = new StampSpec();
        // Defaults are turned into invariant text, so a value such as 0.5 reads "0.5" in every
        // culture, matching how Ask stores numbers.
        string Invariant(double value) => value.ToString(CultureInfo.InvariantCulture);
        switch (step.Operation)
        {
            case PdfMacroOperation.NUp or PdfMacroOperation.SaddleStitchBooklet or PdfMacroOperation.StepAndRepeat
                or PdfMacroOperation.CutStack or PdfMacroOperation.ManualSequence or PdfMacroOperation.Poster:
                var layout = new ProductionLayoutDialog(owner, step.Operation, step);
                // Layout steps are edited whole by their own dialog, seeded with this step; its
                // Step replaces this one and the settings copy is unused.
                return layout.ShowDialog() == true ? layout.Step : null;
            case PdfMacroOperation.DocumentNumberOverlay:
                var bates = new BatesBatchDialog(owner);
                // The Bates dialog is given only the owner, and its Step is returned as that
                // dialog builds it.
                return bates.ShowDialog() == true ? bates.Step : null;
            case PdfMacroOperation.ExportDocuments:
                // The export picker opens on the stored format and mode, parsed ignoring case, or
                // on ExcelWorkbook and Editable when the step has none.
                var export = new ExportDocumentDialog(owner,
                    Enum.Parse<PdfStructuredExportFormat>(S("format", nameof(PdfStructuredExportFormat.ExcelWorkbook), a), true),
                    Enum.Parse<PdfOfficeExportMode>(S("mode", nameof(PdfOfficeExportMode.Editable), a), true), false);
                export.ShowDialog();
                // Confirmed, not the ShowDialog result, decides whether the picker's choices are
                // kept.
                if (!export.Confirmed) return null;
                settings["format"] = export.Format.ToString();
                settings["mode"] = export.OfficeMode.ToString();
                settings["range"] = export.Range;
                break;
            case PdfMacroOperation.OcrIfNeeded:
                if (!Ask(a, settings, ("language", "Str_Repair_LanguageShort", "eng", null))) return null;
                // Opens on Yes only when the stored formAware parses as true; a missing or
                // unreadable value opens on No, and the index is written back as "true" or
                // "false".
                int formAware = Pick("Str_FormTools_Recognize", bool.TryParse(S("formAware", "", a), out bool aware) && aware ? 1 : 0,
                    ["Str_Btn_No", "Str_Btn_Yes"], a);
                if (formAware < 0) return null;
                settings["formAware"] = formAware == 1 ? "true" : "false";
                break;
            case PdfMacroOperation.ResizePage:
                if (!Ask(a, settings, ("width", "Str_Sign_Width", "595.276", NumberStyles.Float),
                    ("height", "Str_Sign_Height", "841.89", NumberStyles.Float))) return null;
                break;
            case PdfMacroOperation.BatesRename:
                // Start and digits use the integer style, so an entry like "1.5" fails to parse
                // and Ask reports it; the pattern is stored as typed.
                if (!Ask(a, settings, ("pattern", "Str_Rename_Pattern", "{name}", null), ("start", "Str_Stamp_StartAt", "1", NumberStyles.Integer),
                    ("digits", "Str_Production_Digits", "0", NumberStyles.Integer))) return null;
                break;
            case PdfMacroOperation.ApplyWatermark:
                // Text is index 0 and image index 1; the list opens on image only when wmIsImage
                // parses as true, and the choice decides which fields follow.
                int kind = Pick(TitleKey(step.Operation), bool.TryParse(S("wmIsImage", "", a), out bool image) && image ? 1 : 0,
                    ["Str_Lbl_Text", "Str_Merge_AddImage"], a);
                if (kind < 0) return null;
                settings["wmIsImage"] = kind == 1 ? "true" : "false";
                if (kind == 1)
                {
                    // An image watermark also needs a file: the filter lists each ImagesToPdfPlan
                    // extension as a "*" pattern joined by semicolons, and closing the picker
                    // cancels the whole edit.
                    var picker = new KillerPDF.Controls.FileDialog(FileDialogMode.Open)
                    {
                        Title = L("Str_Merge_AddImage"),
                        Filter = L("Str_Merge_AddImage") + "|" + string.Join(";", ImagesToPdfPlan.Extensions.Select(extension => "*" + extension)),
                        FileName = S("wmImagePath", "", a),
                        CheckFileExists = true,
                    };
                    if (picker.ShowDialog(owner) != true) return null;
                    settings["wmImagePath"] = picker.FileName;
                }
                (string, string, string, NumberStyles?) opacity = ("wmOpacity", "Str_Stamp_Opacity", Invariant(spec.WmOpacity), NumberStyles.Float);
                (string, string, string, NumberStyles?) range = ("wmRange", "Str_Split_Range", spec.WmRange, null);
                if (!(kind == 1
                    ? Ask(a, settings, ("wmImageScale", "Str_Stamp_Scale", Invariant(spec.WmImageScale), NumberStyles.Float), opacity, range)
                    : Ask(a, settings, ("wmText", "Str_Lbl_Text", spec.WmText, null),
                        ("wmFontSize", "Str_Stamp_FontSize", Invariant(spec.WmFontSize), NumberStyles.Float),
                        ("wmAngle", "Str_Stamp_Angle", Invariant(spec.WmAngle), NumberStyles.Float), opacity, range)))
                    return null;
                break;
            default:
                // Operations with nothing to edit return the same step rather than null, since
                // null means the user cancelled.
                return step;
        }
        // Reached only after every prompt in the case was confirmed; the record copy carries the
        // new settings and keeps the step's other members.
        return step with { Settings = settings };
    }

    /// <summary>
    /// Asks for the given settings in one values dialog, each opening on its current value.
    /// Numbers (those with a number style) are shown and read in the user's culture and kept as
    /// invariant text, as steps store them. False when the user cancels, or, after saying so, when
    /// a number does not read.
    /// </summary>
    private static bool Ask(in StepContext a, Dictionary<string, string> settings,
        params (string Key, string LabelKey, string Fallback, NumberStyles? Number)[] fields)
    {
        // Lambdas cannot capture an in parameter, so the context is copied to a local the field
        // selector can use.
        var context = a;
        var dialog = new DocumentValuesDialog(a.owner, L(TitleKey(a.step.Operation)), fields.Select(field =>
        {
            string value = S(field.Key, field.Fallback, context);
            // A number stored as invariant text is shown in the user's culture, e.g. "595.276"
            // appears as "595,276" under a comma-decimal culture; text that does not parse this
            // way is shown unchanged.
            return (L(field.LabelKey), field.Number is { } style && double.TryParse(value, style, CultureInfo.InvariantCulture, out double number)
                ? number.ToString(CultureInfo.CurrentCulture) : value);
        }).ToArray());
        if (dialog.ShowDialog() != true) return false;
        string[] values = dialog.Values;
        try
        {
            // Answers come back in field order, so index i pairs each with its key; numbers are
            // parsed in the user's culture and stored invariant, turning "595,276" back into
            // "595.276".
            for (int i = 0; i < fields.Length; i++)
                settings[fields[i].Key] = fields[i].Number is { } style
                    ? double.Parse(values[i], style, CultureInfo.CurrentCulture).ToString(CultureInfo.InvariantCulture)
                    : values[i];
        }
        catch (FormatException ex)
        {
            // Fields written before the failing one remain in Edit's copy, but Edit then returns
            // null, so they are discarded.
            KillerDialog.Show(a.owner, L("Str_DocumentTools_Failed") + "\n" + ex.Message, "KillerPDF");
            return false;
        }
        return true;
    }

    /// <summary>
    /// An unknown key falls back to itself, so a missing resource shows its name instead of
    /// failing.
    /// </summary>
    private static string L(string key) => System.Windows.Application.Current.TryFindResource(key) as string ?? key;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    /// <summary>
    /// Reads the step's original settings, not the copy being edited, and gives the fallback when
    /// the settings or the key are missing.
    /// </summary>
    private static string S(string key, string fallback, in MacroStepEditor.StepContext a) => a.step.Settings?.GetValueOrDefault(key) ?? fallback;
    /// <summary>
    /// Shows the localised options with one preselected and returns the chosen index, or -1 on
    /// cancel, which Edit turns into null.
    /// </summary>
    private static int Pick(string title, int selected, string[] keys, in MacroStepEditor.StepContext a)
    {
        var dialog = new DocumentListDialog(a.owner, L(title),
            keys.Select(L).ToArray(), false) { SelectedIndex = selected };
        return dialog.ShowDialog() == true ? dialog.SelectedIndex : -1;
    }

    private struct StepContext
    {
        public PdfMacroStep step;
        public Window owner;
    }
}
