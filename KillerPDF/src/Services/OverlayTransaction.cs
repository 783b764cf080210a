/*
 * Two immutable records hold data: one page's render size, rotation, annotations and
 * content-stream builder, and a byte array with its overlay records.
 */
using KillerPdf.Engine;
using KillerPdf.Engine.Authoring;

namespace KillerPDF.Services;

internal sealed record OverlayPageBatch(
    int PageIndex,
    int RenderWidth,
    int RenderHeight,
    int Rotation,
    IReadOnlyList<PageAnnotation> Annotations,
    PdfContentStreamBuilder Content,
    string Description);

public sealed record OverlayExtraction(
    byte[] Bytes,
    IReadOnlyList<OverlayRecord> Records);
