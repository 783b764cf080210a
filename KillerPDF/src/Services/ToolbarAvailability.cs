/*
 * Decides from one snapshot of document and selection state whether a toolbar command id is
 * enabled, and GroupEnabled gives the same answer for every id.
 */
namespace KillerPDF.Services;

/// <summary>The one predicate both toolbars enable from, so the ribbon and the burger stay in step.</summary>
internal static class ToolbarAvailability
{
    internal readonly record struct State(bool HasDocument, bool CanUndo, bool CanRedo, bool CanClear,
        int SelectedCount, int SelectedIndex, int PageCount);

    /// <summary>
    /// Unknown ids only need an open document. Delete must leave a page: with 5 pages, selecting
    /// all 5 disables it. A SelectedIndex of -1 disables both moves, and move down also stops at
    /// index PageCount - 1.
    /// </summary>
    internal static bool MainEnabled(string id, State state) => id switch
    {
        "new" or "open" => true,
        "undo" => state.HasDocument && state.CanUndo,
        "redo" => state.HasDocument && state.CanRedo,
        "clear" => state.HasDocument && state.CanClear,
        "extract" => state.HasDocument && state.SelectedCount > 0,
        "delete" => state.HasDocument && state.SelectedCount > 0 && state.SelectedCount < state.PageCount,
        "moveup" => state.HasDocument && state.SelectedIndex > 0,
        "movedown" => state.HasDocument && state.SelectedIndex >= 0 && state.SelectedIndex < state.PageCount - 1,
        _ => state.HasDocument,
    };

    internal static bool GroupEnabled(string id, State state) => MainEnabled(id, state);
}
