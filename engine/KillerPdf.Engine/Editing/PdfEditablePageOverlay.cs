using KillerPdf.Engine.Authoring;

namespace KillerPdf.Engine.Editing;

/// <summary>
/// One drawing to lay over a page, with the bytes that let the program edit it again.
/// <paramref name="Content"/> draws the page as it is shown: turned by <paramref name="Rotation"/>
/// (the page's /Rotate), origin at the shown lower-left corner. <paramref name="Width"/> and
/// <paramref name="Height"/> are the page's visible box before the turn.
/// </summary>
public sealed record PdfEditablePageOverlayUnit(int PageIndex, double Width, double Height, PdfContentStreamBuilder Content,
    byte[] EditingData, string Description, int Rotation);

/// <summary>An overlay a page paints: the form XObject that draws it and its editing bytes.</summary>
public sealed record PdfEditablePageOverlay(int PageIndex, int FormObjectNumber, ReadOnlyMemory<byte> EditingData);
