namespace KillerPDF.Features;

/// <summary>
/// One document checkpoint: a copy of the file as it was before a change, the page shown then, and
/// the markup and typed form values of that moment. Undo reopens the copy; the copy lives in the
/// process's temporary folder.
/// </summary>
internal sealed record UndoEntry(string File, int PageIndex, KillerPDF.Controls.PdfViewer.MarkupSnapshot? Markup = null);
