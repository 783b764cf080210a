/*
 * Maps each OCR command to the kind of PDF it writes and lets the command start only if the
 * supplied check accepts that output; commands without an output kind start unchecked.
 */
using KillerPDF.Features;
using KillerPDF.Services;

namespace KillerPDF.Features;

internal static class OcrCommandGate
{
    // Commands outside the OCR family produce no output decision here.
    internal static PdfOutput? OutputOf(OcrCommand command) => command switch
    {
        OcrCommand.SearchablePdf => PdfOutput.Printable,
        OcrCommand.SearchablePdfA2B or OcrCommand.SearchablePdfA2U => PdfOutput.Data,
        _ => null,
    };

    internal static bool MayStart(OcrCommand command, Func<PdfOutput, bool> ensureMayWrite)
    {
        ArgumentNullException.ThrowIfNull(ensureMayWrite);

        return OutputOf(command) is { } output
            ? ensureMayWrite(output)
            : true;
    }
}
