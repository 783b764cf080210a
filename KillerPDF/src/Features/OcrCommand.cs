/*
 * Lists the OCR operations that a single command value can select.
 */
namespace KillerPDF.Features;

internal enum OcrCommand
{
    PageToClipboard,
    RegionToClipboard,
    SearchablePdf,
    ScanToText,
    ExtractAllText,
    SearchablePdfA2B,
    SearchablePdfA2U
}
