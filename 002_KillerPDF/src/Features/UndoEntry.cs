namespace KillerPDF.Features;

/// <summary>
/// One document checkpoint: a copy of the file as it was before a change, and the page shown then.
/// Undo reopens the copy; the copy lives in the process's temporary folder.
/// </summary>
internal sealed record UndoEntry(string File, int PageIndex);
