/*
 * Immutable value bundling four coordinates, a tag, tip text and annotation index.
 */
namespace KillerPDF;

internal readonly record struct LinkInfo(double Cx, double Cy, double Cw, double Ch, object Tag, string Tip, int AnnotIndex);
