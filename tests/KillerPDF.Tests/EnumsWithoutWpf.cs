namespace KillerPDF.Services;

// Test build only: the program declares these enums in Services/IWindowsBoundaries.cs among COM
// interfaces and WPF types that do not build here; the values are the same.

internal enum PageSplitMode
{
    EveryPage,
    EveryN
}

internal enum RecoveryRoute
{
    Plain,
    UnderItsEncryption,
    NotWritten
}

internal enum BookmarkDropPlace
{
    Before,
    After,
    Inside,
    InsideFirst
}

internal enum DeletePagesProblem
{
    None,
    InvalidRange,
    KeepOnePage
}

// Declared in Services/IVisualSupport.cs beside the viewer's render interfaces.
public enum DocumentProofMatch
{
    NotFound,
    Matched,
    DifferentContent
}
