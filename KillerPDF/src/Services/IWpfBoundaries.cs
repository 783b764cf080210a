/*
 * Enums for vector path verbs and for text reading units.
 */
using System.Windows;
using System.Windows.Interop;
using KillerPdf.Engine.ColorManagement;
using KillerPDF.Services;
using WPoint = System.Windows.Point;

namespace KillerPDF.Services;

internal enum VectorVerb
{
    Move,
    Line,
    Cubic,
    Close
}

/// <summary>
/// The units run from Character up to Document in order, which gives each later member a larger
/// numeric value.
/// </summary>
internal enum ReadingUnit
{
    Character,
    Format,
    Word,
    Line,
    Paragraph,
    Page,
    Document
}
