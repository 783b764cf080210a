namespace KillerPDF;

/// <summary>
/// The page editing tools. Public because the public tool options bar and catalog take it.
/// </summary>
public enum EditTool
{
    Text,
    Highlight,
    Strikethrough,
    Underline,
    Squiggly,
    Draw,
    Line,
    Shape,
    Measure,
    Crop,
    Redact
}
