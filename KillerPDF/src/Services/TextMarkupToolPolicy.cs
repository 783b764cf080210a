using System.Windows.Input;

namespace KillerPDF.Services;

/// <summary>
/// The pointer policy shared by the text markup tools.
/// </summary>
internal static class TextMarkupToolPolicy
{
    /// <summary>Whether the tool should target the text under the pointer.</summary>
    internal static bool FollowsText(EditTool tool) => tool is EditTool.Squiggly or EditTool.Highlight or EditTool.Strikethrough;

    /// <summary>
    /// Whether choosing a tool should mark the page selection already captured by an
    /// earlier drag: only for text-following tools, and only when there is a selection.
    /// </summary>
    internal static bool MarksSelectionOnChoose(EditTool tool, bool hasSelection)
        => hasSelection && FollowsText(tool);

    /// <summary>
    /// Whether the tool draws a rubber-band rectangle when the drag is off text.
    /// </summary>
    internal static bool DrawsBoxOffText(EditTool tool) => tool == EditTool.Highlight;

    /// <summary>The I-beam over text for text-following tools when not erasing; otherwise a cross.</summary>
    internal static System.Windows.Input.Cursor Cursor(EditTool tool, bool erasing, bool overText)
        => !erasing && overText && FollowsText(tool) ? System.Windows.Input.Cursors.IBeam : System.Windows.Input.Cursors.Cross;
}
