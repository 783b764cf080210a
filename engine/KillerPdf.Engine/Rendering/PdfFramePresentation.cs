namespace KillerPdf.Engine.Rendering;

/// <summary>Identifies one presentation state; a frame submitted under another stamp is stale.</summary>
public readonly record struct PdfPresentationStamp(long Value);

/// <summary>The surface a presenter draws to and the white level frames are scaled to.</summary>
public sealed record PdfPresentationState(
    PdfPresentationStamp Stamp,
    PdfMonitorTransformOwner TransformOwner,
    int SurfacePixelWidth,
    int SurfacePixelHeight,
    double ReferenceWhiteScale);

/// <summary>What a presenter last showed, or why it fell back (the failed operation and its HRESULT).</summary>
public sealed record PdfPresentationStatus(
    PdfPresentationMode Mode,
    PdfMonitorTransformOwner TransformOwner,
    PdfPresentationStamp? Stamp,
    string? FailureOperation,
    int? HResult);

public sealed record PdfFrameSubmission(PdfPresentationStamp Stamp, PdfRenderedFrame Frame);

public enum PdfFrameSubmissionOutcome
{
    Shown,
    Fallback,
    Stale,
    Canceled
}

public sealed record PdfFrameSubmissionResult(PdfFrameSubmissionOutcome Outcome, PdfPresentationStatus Status);

/// <summary>Shows rendered frames on a native surface that a compositor colour-manages.</summary>
public interface IPdfFramePresenter : IDisposable
{
    PdfPresentationStatus Status { get; }

    void UpdateState(PdfPresentationState state);

    ValueTask<PdfFrameSubmissionResult> SubmitAsync(PdfFrameSubmission submission, CancellationToken cancellationToken = default);
}
