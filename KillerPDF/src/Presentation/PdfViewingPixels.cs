/*
 * Produces the viewport's pixels for one render, choosing between a precise frame path, which can
 * apply a proof and a monitor conversion, and the compatibility page renderer. Render tries the
 * precise frame only when a proof or a monitor converter is requested. If the proof is
 * unsupported, it retries without the proof, and it falls back to the compatibility renderer when
 * no frame results. DisplayPixels converts a frame for the monitor or to sRGB, and the other
 * helpers choose fallback reasons and notice keys.
 */
using System;
using System.Threading;
using KillerPDF.Services;

namespace KillerPDF.Presentation;

/// <summary>One pixel-result format for either sRGB or monitor conversion.</summary>
internal sealed record PdfViewingPixels(int Width, int Height, byte[] Pixels, bool ProofUnavailable, string DisplayFallbackOperation, PdfRenderedPage? Compatibility);

/// <summary>Chooses one viewport pixel result; page and export rendering keep their own paths.</summary>
internal static class PdfViewingFrameConversion
{
    internal const string PreciseRenderUnavailable = "PreciseRenderUnavailable";
    internal static PdfViewingPixels Render(
        Func<KillerPdf.Engine.ColorManagement.PdfDocumentProofSettings, KillerPdf.Engine.Rendering.PdfRenderedFrame> renderFrame,
        System.Func<PdfRenderedPage> renderCompatible,
        KillerPdf.Engine.ColorManagement.PdfDocumentProofSettings proof,
        PdfSdrDisplayConverter monitor,
        CancellationToken token)
    {
        // Null proof settings count as not requested.
        bool proofRequested = proof?.Enabled == true;
        // With neither proof nor monitor, the precise path adds nothing, so the compatibility
        // renderer is used directly.
        if (!proofRequested && monitor is null)
        {
            return Compatible(renderCompatible(), false, null);
        }

        KillerPdf.Engine.Rendering.PdfRenderedFrame frame = null;
        bool proofUnavailable = false;
        try
        {
            frame = renderFrame(proofRequested ? proof : null);
        }
        catch (NotSupportedException) when (proofRequested)
        {
            // Reached only when a proof was requested. The proof is dropped, and with a monitor
            // the frame is rendered again without it so monitor conversion can still run; without
            // a monitor, the compatibility path below serves.
            proofUnavailable = true;
            if (monitor is not null)
            {
                try
                {
                    frame = renderFrame(null);
                }
                catch (NotSupportedException)
                {
                }
            }
        }
        catch (NotSupportedException)
        {
        }
        // A missing frame falls back to compatibility pixels, and PreciseRenderUnavailable is set
        // as the reason only when a monitor conversion was wanted.
        return frame is not null
            ? Convert(frame, monitor, proofUnavailable, token)
            : Compatible(renderCompatible(), proofUnavailable, monitor is null ? null : PreciseRenderUnavailable);
    }

    /// <summary>
    /// With no monitor requested, a missing reason becomes PreciseRenderUnavailable, so (false,
    /// null) gives PreciseRenderUnavailable while (true, null) stays null; an existing reason is
    /// kept in both cases.
    /// </summary>
    internal static string LinearFallbackOperation(
        bool monitorRequested,
        string keptFallback) =>
        !monitorRequested ? keptFallback ?? PreciseRenderUnavailable : keptFallback;

    /// <summary>
    /// Chooses page guidance and its later resettable preference cue. An
    /// explicit proof request must announce its unavailable outcome; a document
    /// refusal remains page guidance and must not consume that cue before a
    /// later document succeeds.
    /// </summary>
    internal static (string ProofKey, string PreferenceKey) ProofNoticeKeys(
        bool proofRequested,
        bool profileAvailable,
        bool proofRefusedForPage,
        string preferenceNoticeKey)
    {
        // Example: requested, no profile and refused gives (preference key or
        // Str_CM_ProfileUnavailable, null), consuming the cue; requested, no profile and not
        // refused gives (null, preference key), keeping it.
        if (proofRequested && !profileAvailable)
        {
            return (proofRefusedForPage ? preferenceNoticeKey ?? "Str_CM_ProfileUnavailable" : null,
                proofRefusedForPage ? null : preferenceNoticeKey);
        }
        // Otherwise a page refusal shows Str_CM_ProofUnavailablePage, and the preference key
        // passes through unchanged.
        return (proofRefusedForPage ? "Str_CM_ProofUnavailablePage" : null, preferenceNoticeKey);
    }

    internal static (byte[] Pixels, string Fallback) DisplayPixels(
        KillerPdf.Engine.Rendering.PdfRenderedFrame frame,
        PdfSdrDisplayConverter monitor,
        CancellationToken token)
    {
        PdfSdrDisplayConversion conversion = monitor?.Convert(frame, token);
        // A stale conversion is raised as cancellation, so the caller discards this frame instead
        // of showing pixels for a replaced display.
        if (conversion?.Outcome == PdfSdrConversionOutcome.Stale)
        {
            throw new OperationCanceledException(token);
        }
        if (conversion is { Outcome: PdfSdrConversionOutcome.Converted })
        {
            // ToArray copies the converted pixels into a new array.
            return (conversion.BgraPixels.ToArray(), conversion.FailureOperation);
        }

        // With no monitor or an unavailable conversion, the frame yields sRGB pixels plus the
        // converter's failure reason, if any.
        return (frame.ToSrgbBgra32(token), conversion?.FailureOperation);
    }

    private static PdfViewingPixels Convert(KillerPdf.Engine.Rendering.PdfRenderedFrame frame, PdfSdrDisplayConverter monitor, bool proofUnavailable, CancellationToken token)
    {
        (byte[] pixels, string fallback) = DisplayPixels(frame, monitor, token);
        // Compatibility stays null on the precise path.
        return new PdfViewingPixels(frame.Width, frame.Height, pixels, proofUnavailable, fallback, null);
    }

    /// <summary>
    /// Keeps the rendered page itself as Compatibility.
    /// </summary>
    private static PdfViewingPixels Compatible(
        PdfRenderedPage page,
        bool proofUnavailable,
        string fallback) =>
        new(page.Width, page.Height, page.Pixels, proofUnavailable, fallback, page);
}
