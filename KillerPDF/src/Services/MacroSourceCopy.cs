using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

/// <summary>Decides how a macro's steps relate to the page content of its source document.</summary>
internal static class MacroSourceCopy
{
    /// <summary>Whether any step of the macro changes the visible page content, by adding text or
    /// decorations to the pages or by cropping them.</summary>
    internal static bool NeedsAddedTextInPageContent(PdfMacro macro) =>
        macro.Steps.Any(step => step.Operation is
            PdfMacroOperation.Crop or
            PdfMacroOperation.HeaderFooter or
            PdfMacroOperation.PageNumbers or
            PdfMacroOperation.Placeholders or
            PdfMacroOperation.DocumentBackground or
            PdfMacroOperation.DocumentNumberOverlay or
            PdfMacroOperation.DocumentPageDecorations);
}
