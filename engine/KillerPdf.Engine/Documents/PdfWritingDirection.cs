namespace KillerPdf.Engine.Documents;

/// <summary>How a line of text runs: left to right (or right to left within the line), or in
/// columns, the first on the right or on the left.</summary>
public enum PdfWritingDirection
{
    Horizontal,
    VerticalRightOverLeft,
    VerticalLeftOverRight,
}
