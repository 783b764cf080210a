namespace KillerPdf.Engine.Rendering;

public enum PdfDisplayDiscoveryStatus
{
    Available,
    Unavailable
}

public enum PdfDisplayProfileStatus
{
    /// <summary>The monitor has a profile association that could be read.</summary>
    Established,
    Missing
}

/// <summary>Who converts frames to the monitor's colours.</summary>
public enum PdfMonitorTransformOwner
{
    Unknown,
    Application,
    Compositor
}

public enum PdfPresentationMode
{
    Unavailable,
    Shown,
    Fallback,
    ByMonitor
}

/// <summary>The ICC profile a monitor is associated with, by the name the app's profile reader opens.</summary>
public sealed record PdfDisplayProfileAssociation(string? Name, PdfDisplayProfileStatus Status);

/// <summary>One output target of a display and its standard-range profile.</summary>
public sealed record PdfDisplayTarget(PdfDisplayProfileAssociation? StandardProfile);

public sealed record PdfDisplayTargetAssociation(IReadOnlyList<PdfDisplayTarget> Targets);

/// <summary>
/// One observation of the monitor the viewport is on. <see cref="Generation"/> grows with each
/// observation, so a result computed for an older one can be told apart.
/// </summary>
public sealed record PdfDisplayDiscoverySnapshot(
    long Generation,
    string MonitorIdentity,
    PdfDisplayDiscoveryStatus Status,
    PdfDisplayTargetAssociation TargetAssociation,
    string? FailureOperation = null);

public sealed record PdfDisplayPresentationDecision(PdfPresentationMode Mode, PdfMonitorTransformOwner TransformOwner, string? FailureOperation);

/// <summary>Decides how frames reach a monitor from what discovery saw.</summary>
public static class PdfDisplayPresentationPolicy
{
    /// <summary>
    /// A known monitor with an established profile is converted by the application; a known
    /// monitor without one is still presented by monitor, with the reason the conversion cannot
    /// run; a display that could not be discovered is unavailable.
    /// </summary>
    public static PdfDisplayPresentationDecision Resolve(PdfDisplayDiscoverySnapshot display)
    {
        ArgumentNullException.ThrowIfNull(display);
        if (display.Status != PdfDisplayDiscoveryStatus.Available || string.IsNullOrEmpty(display.MonitorIdentity))
            return new(PdfPresentationMode.Unavailable, PdfMonitorTransformOwner.Unknown, display.FailureOperation);
        var profile = display.TargetAssociation.Targets.Count > 0 ? display.TargetAssociation.Targets[0].StandardProfile : null;
        return display.FailureOperation is null && profile is { Status: PdfDisplayProfileStatus.Established } && !string.IsNullOrWhiteSpace(profile.Name)
            ? new(PdfPresentationMode.ByMonitor, PdfMonitorTransformOwner.Application, null)
            : new(PdfPresentationMode.ByMonitor, PdfMonitorTransformOwner.Unknown, display.FailureOperation ?? "MonitorProfileNotEstablished");
    }
}
