namespace KillerPDF.Controls;

/// <summary>
/// Which surface a theme motif paints. None is the default, so an element carries no motif until
/// it is marked.
/// </summary>
internal enum MotifPart { None, Chrome, Window, Popup, Split }
