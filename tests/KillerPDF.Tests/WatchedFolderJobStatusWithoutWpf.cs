namespace KillerPDF.Services;

/// <summary>
/// Test build only: the program declares this enum in Services/IWindowsBoundaries.cs among COM
/// interfaces and WPF types that do not build here; the values are the same.
/// </summary>
public enum WatchedFolderJobStatus
{
    Waiting,
    Processing,
    Completed,
    Failed
}
