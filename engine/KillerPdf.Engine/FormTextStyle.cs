using KillerPdf.Engine.Authoring;

namespace KillerPdf.Engine;

/// <summary>
/// How a text field's value is drawn: one of the standard fonts of the Helvetica, Times and
/// Courier families (for example "Helvetica-Bold" or "Times-Italic") and the ink. The size is kept
/// apart, as form edits carry it for fields with no other style.
/// </summary>
public sealed record FormTextStyle(string FontName, PdfRgbColor Color);
