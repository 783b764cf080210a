using System.Collections.Generic;

namespace KillerPDF.Controls;

/// <summary>
/// Pure mapping of which <see cref="ToolOptionsBarKind"/> a tool shows, and the fixed <b>priority shed order</b> naming
/// a bar's groups from LAST to be shed to FIRST. No UI.
/// </summary>
public static class ToolOptionsCatalog
{
    /// <summary>
    /// Which bar a tool shows. The Draw bar serves every mark-drawing tool, so toggling e.g. Draw to Highlight keeps the
    /// panel mounted rather than hiding-then-reshowing it.
    /// </summary>
    public static ToolOptionsBarKind BarFor(EditTool? tool) => tool switch
    {
        EditTool.Text => ToolOptionsBarKind.Text,
        EditTool.Highlight or EditTool.Strikethrough or EditTool.Underline or EditTool.Draw
            or EditTool.Line or EditTool.Shape or EditTool.Measure => ToolOptionsBarKind.Draw,
        EditTool.Crop => ToolOptionsBarKind.Crop,
        EditTool.Redact => ToolOptionsBarKind.Redact,
        _ => ToolOptionsBarKind.None,
    };

    /// <summary>
    /// Per-tool shed order: group ids LAST -> shed -> FIRST. The bar <b>sheds</b> these groups into its overflow button
    /// rather than clipping them.
    /// </summary>
    public static IReadOnlyList<string> ShedOrder(EditTool tool) => tool switch
    {
        EditTool.Measure => new[] { "opacity", "size", "pagesize", "report", "units", "color" },
        EditTool.Text => new[] { "blur", "spacing", "fillopacity", "opacity", "paragraph", "fill" },
        EditTool.Highlight => new[] { "eraser", "opacity" },
        EditTool.Shape => new[] { "opacity", "size", "fill" },
        EditTool.Draw or EditTool.Line => new[] { "opacity", "size" },
        EditTool.Strikethrough or EditTool.Underline => new[] { "opacity" },
        EditTool.Crop => new[] { "pages", "units" },
        EditTool.Redact => new[] { "properties", "marksearch", "markpages", "find", "clear" },
        _ => System.Array.Empty<string>(),
    };
}
