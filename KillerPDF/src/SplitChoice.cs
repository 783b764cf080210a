namespace KillerPDF;

/// <summary>
/// What the split dialog makes: one file of a page range or a page list, or a file for every page
/// or for every N pages.
/// </summary>
internal enum SplitChoice { Range, List, EveryPage, EveryN }
