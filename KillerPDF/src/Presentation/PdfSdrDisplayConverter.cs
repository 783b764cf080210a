/*
 * Converts a rendered frame into monitor-specific BGRA pixels when the presentation policy gives
 * the application the monitor transform. It reads the monitor's standard profile through an
 * injected reader and caches it per display generation, monitor and profile name. UpdateDisplay
 * must publish an observation before Convert, which otherwise throws. The published observation is
 * shared through volatile reads and writes, and Convert compares it by reference before and after
 * its costly steps, so a newer observation turns the result into Stale instead of Converted.
 * PresentsAlike compares policy decisions and profile content hashes to judge whether a new
 * observation presents like the previous one.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading;
using KillerPdf.Engine.ColorManagement;
using KillerPdf.Engine.Rendering;

namespace KillerPDF.Presentation;

/// <summary>
/// Converts a linear-light frame to standard SDR for the selected monitor.
/// </summary>
public sealed class PdfSdrDisplayConverter
{
    /// <summary>
    /// Reads a profile by name; failures of the filtered exception kinds become false or a
    /// non-converted outcome instead of propagating.
    /// </summary>
    private readonly Func<string, CancellationToken, PdfColorProfile> _profileReader;
    /// <summary>
    /// Latest observation; reference identity, not value equality, is what marks a conversion as
    /// stale.
    /// </summary>
    private PdfDisplayDiscoverySnapshot _display;
    /// <summary>
    /// Valid only while generation, monitor identity and profile name all match the observation in
    /// use; a new entry replaces the old one.
    /// </summary>
    private PdfSdrDisplayConverter.CachedProfile _profile;

    /// <summary>Creates a converter with an injected profile boundary.</summary>
    public PdfSdrDisplayConverter(Func<string, CancellationToken, PdfColorProfile> profileReader)
    {
        _profileReader = profileReader;
    }

    /// <summary>Publishes the current display observation before displaying a frame.</summary>
    public void UpdateDisplay(PdfDisplayDiscoverySnapshot display)
    {
        ArgumentNullException.ThrowIfNull(display);
        // Volatile write, so a Convert running on another thread sees the new reference at its
        // next staleness check.
        Volatile.Write(ref _display, display);
    }

    /// <summary>Finds whether two observations present alike without discarding a valid cache.</summary>
    public bool PresentsAlike(PdfDisplayDiscoverySnapshot previous, PdfDisplayDiscoverySnapshot next, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(previous);
        ArgumentNullException.ThrowIfNull(next);
        PdfDisplayPresentationDecision decision = PdfDisplayPresentationPolicy.Resolve(next);
        // Different policy outcomes never present alike, whatever the profiles are.
        if (decision != PdfDisplayPresentationPolicy.Resolve(previous))
        {
            return false;
        }
        // When the application does not own the transform, no profile is applied, so matching
        // decisions are enough.
        if (decision.TransformOwner != PdfMonitorTransformOwner.Application)
        {
            return true;
        }
        // The cache must belong to the previous observation; otherwise there is no known hash to
        // compare, and the answer is false.
        CachedProfile cached = Volatile.Read(ref _profile);
        // Only the first target's standard profile is considered, as in Convert.
        PdfDisplayProfileAssociation oldProfile = previous.TargetAssociation.Targets[0].StandardProfile;
        PdfDisplayProfileAssociation newProfile = next.TargetAssociation.Targets[0].StandardProfile;
        if (cached is null ||
            cached.Generation != previous.Generation ||
            cached.Monitor != previous.MonitorIdentity ||
            (object)oldProfile == null ||
            oldProfile.Status != PdfDisplayProfileStatus.Established ||
            (object)newProfile == null ||
            newProfile.Status != PdfDisplayProfileStatus.Established ||
            cached.Name != oldProfile.Name ||
            string.IsNullOrWhiteSpace(newProfile.Name))
        {
            return false;
        }
        try
        {
            // Reads the new profile fresh and compares content hashes, so a different profile name
            // with identical content still counts as alike; the cache is left untouched either
            // way.
            return _profileReader(newProfile.Name, cancellationToken).ContentSha256 == cached.Profile.ContentSha256;
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or FormatException or NotSupportedException or Win32Exception or ArgumentException)
        {
            // A profile that cannot be read is treated as a presentation change.
            return false;
        }
    }

    /// <summary>Applies only a current, established monitor profile.</summary>
    public PdfSdrDisplayConversion Convert(PdfRenderedFrame frame, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(frame);
        cancellationToken.ThrowIfCancellationRequested();
        // Read once and used throughout, so every check in this call refers to the same
        // observation.
        PdfDisplayDiscoverySnapshot display = Volatile.Read(ref _display) ?? throw new InvalidOperationException("A display observation is required.");

        // Returns Unavailable with a reason, which DisplayPixels answers by falling back to sRGB.
        if (PdfDisplayPresentationPolicy.Resolve(display).TransformOwner != PdfMonitorTransformOwner.Application)
        {
            return new PdfSdrDisplayConversion(PdfSdrConversionOutcome.Unavailable, display.Generation, display.MonitorIdentity, null, ReadOnlyMemory<byte>.Empty, "ApplicationMonitorConversionNotSelected");
        }

        PdfDisplayProfileAssociation standardProfile = display.TargetAssociation.Targets[0].StandardProfile;
        if ((object)standardProfile == null ||
            standardProfile.Status != PdfDisplayProfileStatus.Established ||
            string.IsNullOrWhiteSpace(standardProfile.Name))
        {
            // Drawing succeeding only on the default device is not monitor proof.
            return new PdfSdrDisplayConversion(PdfSdrConversionOutcome.Unavailable, display.Generation, display.MonitorIdentity, null, ReadOnlyMemory<byte>.Empty, "MonitorProfileNotEstablished");
        }
        try
        {
            CachedProfile cached = Volatile.Read(ref _profile);
            PdfColorProfile monitorProfile;
            // Example: an observation with the same generation, monitor and name as the cache
            // reuses the parsed profile; a new generation forces a read even if the name is
            // unchanged.
            if (cached is not null &&
                cached.Generation == display.Generation &&
                cached.Monitor == display.MonitorIdentity &&
                cached.Name == standardProfile.Name)
            {
                monitorProfile = cached.Profile;
            } else
            {
                monitorProfile = _profileReader(standardProfile.Name, cancellationToken);
                // Written before the staleness check and keyed by this observation's generation,
                // so an entry left by a stale call can only be hit by that same generation.
                Volatile.Write(ref _profile, new CachedProfile(
                    display.Generation,
                    display.MonitorIdentity,
                    standardProfile.Name,
                    monitorProfile));
            }
            // Checked before converting, so no conversion runs for a display that has already been
            // superseded.
            if (!ReferenceEquals(display, Volatile.Read(ref _display)))
            {
                return new PdfSdrDisplayConversion(PdfSdrConversionOutcome.Stale, display.Generation, display.MonitorIdentity, null, ReadOnlyMemory<byte>.Empty, null);
            }
            byte[] displayBytes = frame.ToDisplayBgra32(
                monitorProfile,
                cancellationToken,
                536870912L);
            // Checked again because UpdateDisplay may have run during the conversion; the
            // converted bytes are dropped in that case.
            if (!ReferenceEquals(display, Volatile.Read(ref _display)))
            {
                return new PdfSdrDisplayConversion(PdfSdrConversionOutcome.Stale, display.Generation, display.MonitorIdentity, null, ReadOnlyMemory<byte>.Empty, null);
            }
            return new PdfSdrDisplayConversion(
                PdfSdrConversionOutcome.Converted,
                display.Generation,
                display.MonitorIdentity,
                monitorProfile.ContentSha256,
                displayBytes,
                null);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or UnauthorizedAccessException or FormatException or NotSupportedException or Win32Exception or ArgumentException)
        {
            // A cancelled token throws here instead of being reported as an unavailable profile.
            cancellationToken.ThrowIfCancellationRequested();
            // Stale results carry no failure reason, like the other Stale returns above.
            bool stale = !ReferenceEquals(display, Volatile.Read(ref _display));
            return new PdfSdrDisplayConversion(
                stale ? PdfSdrConversionOutcome.Stale : PdfSdrConversionOutcome.Unavailable,
                display.Generation,
                display.MonitorIdentity,
                null,
                ReadOnlyMemory<byte>.Empty,
                stale ? null : "MonitorProfileConversionUnavailable");
        }
    }

    private sealed record CachedProfile(long Generation, string Monitor, string Name, PdfColorProfile Profile);
}
