/*
 * Holds render-diagnostic, unlock and proof-profile enums, plus the contract for region rendering.
 * An IVisibleRegionSource hands out disposable leases through RentRegion, and each lease renders
 * parts of pages within maximum pixel bounds.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using KillerPDF.Controls;
using KillerPDF.Services.Signing;
using KillerPdf.Engine.ColorManagement;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Rendering;
using KillerPdf.Engine.Security;

namespace KillerPDF.Services;

internal enum PdfRenderBackend
{
    /// <summary>
    /// Unknown comes first, so it is the enum's default zero value.
    /// </summary>
    Unknown,
    Engine
}

internal enum PdfRenderDiagnosticKind
{
    Information,
    Recovery,
    Degraded,
    OmittedContent
}

internal enum UnlockPurpose
{
    Edit,
    Output
}

public enum DocumentProofMatch
{
    NotFound,
    Matched,
    DifferentContent
}

public enum ProofProfileResolutionKind
{
    Matched,
    Missing,
    Changed,
    NotSelected,
    Invalid,
    Unreadable
}

/// <summary>
/// A lease is IDisposable, so each rented lease should be disposed once its renders are done.
/// </summary>
internal interface IVisibleRegionLease : IDisposable
{
    (int Width, int Height) Dimensions(int pageIndex, int maximumWidth, int maximumHeight);
    /// <summary>
    /// Proof settings are optional here, while RenderRegion takes an explicit pixel rectangle
    /// instead of a VisibleRenderRegion.
    /// </summary>
    PdfRenderedFrame RenderFrameRegion(int pageIndex, int maximumWidth, int maximumHeight, VisibleRenderRegion region,
        CancellationToken cancellationToken, PdfDocumentProofSettings? proof = null);
    PdfRenderedPage RenderRegion(int pageIndex, int maximumWidth, int maximumHeight, int left, int top, int width, int height,
        CancellationToken cancellationToken = default);
}

internal interface IVisibleRegionSource
{
    IVisibleRegionLease RentRegion(CancellationToken cancellationToken);
    /// <summary>
    /// Both estimates return long rather than int.
    /// </summary>
    long RegionReservation(int pageIndex, int maximum, bool proof, bool monitor);
    long RegionWorkingBytes(int pageIndex);
}
