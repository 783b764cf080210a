using System.Windows.Media;

namespace KillerPDF.Controls;

/// <summary>
/// A pending redaction mark in PDF page space (left, bottom, right, top), with the text and fill
/// it leaves behind and its annotation flags.
/// </summary>
internal sealed record RedactionMark(int PageIndex, double Left, double Bottom, double Right, double Top,
    string? OverlayText, Color? Fill, long AnnotationFlags);

/// <summary>
/// The redaction marks of a document, the index of the selected one, and the text the marks were
/// found by. An edit that moves pages keeps the marks and the text but drops the selection.
/// </summary>
internal sealed record RedactionMarkSnapshot(IReadOnlyList<RedactionMark> Marks, int? Selected, string? FoundText);
