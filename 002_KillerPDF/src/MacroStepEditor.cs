using KillerPdf.Engine.Documents;
using Microsoft.Win32;
using System.Text.Json;
using System.Windows;
using Control = System.Windows.Controls.Control;
using TextBox = System.Windows.Controls.TextBox;
using TextBlock = System.Windows.Controls.TextBlock;
using System.Windows.Controls;
using System.Linq;
using KillerPDF.Controls;

namespace KillerPDF;

internal static class MacroStepEditor
{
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
        _ => ProductionLayoutDialog.TitleKey(operation)
    };

    private static string L(string key) => System.Windows.Application.Current.TryFindResource(key) as string ?? key;

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
    };

    private static string S(string key, string fallback, in MacroStepEditor.StepContext a) => a.step.Settings?.GetValueOrDefault(key) ?? fallback;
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
