using System.Collections.Generic;

namespace KillerPDF.Services;

/// <summary>
/// Which reader-header Labels the Ctrl+F tool search indexes on a read-only book.
/// </summary>
/// <remarks>
/// Pure so a test can drive the gate: only the listed view, zoom, rail-pane, invert, page, file-size
/// and move-to-window Labels are admitted, and only while a reading document is open.
/// </remarks>
internal static class ToolSearchReadingCommands
{
    /// <summary>
    /// Entries are label keys matched case-sensitively. A key that is not listed here never appears
    /// in tool search on a read-only book.
    /// </summary>
    internal static readonly HashSet<string> Labels = new()
    {
        "Str_View_Continuous", "Str_View_Single", "Str_View_TwoPage",
        "Str_View_Grid", "Str_View_BookMode",
        "Str_DocInvertSetting", "Str_InvertImagesToo",
        "Str_Kb_FirstPage", "Str_Kb_LastPage",
        "Str_Zoom_ActualSize", "Str_Zoom_FitWidth", "Str_Zoom_FitPage",
        "Str_KS_FileSize",
        "Str_Ctx_MoveToNewWindow",
        "Str_Rail_Pages", "Str_Rail_Outline", "Str_Rail_Comments",
        "Str_Rail_Attachments", "Str_Rail_Layers", "Str_Rail_Signatures",
        "Str_Rail_DocumentTools",
    };

    /// <summary>
    /// Returns false whenever no reading document is open, whatever the key.
    /// </summary>
    internal static bool Admits(bool hasReadingDocument, string labelKey) =>
        hasReadingDocument && Labels.Contains(labelKey);
}
