using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

public sealed record WatchedFolderJob(
    Guid Id,
    string InputPath,
    string OutputPath,
    WatchedFolderJobStatus Status,
    int Attempts,
    string ErrorCode)
{
    /// <summary>
    /// Null unless a job failed at a specific macro step; set with FailedOperation through an init
    /// accessor.
    /// </summary>
    public int? FailedStepIndex { get; init; }
    public PdfMacroOperation? FailedOperation { get; init; }
}

/// <summary>
/// Immutable view of the watch setup, including every job and its error code.
/// </summary>
public sealed record WatchedFolderSnapshot(
    WatchedFolderOptions Options,
    bool IsPaused,
    IReadOnlyList<WatchedFolderJob> Jobs,
    string ErrorCode);
