namespace KillerPDF.Services;

/// <summary>
/// The content of a session's recovery retention marker: the recovery manifest it keeps files
/// for, or null when the session is kept without one.
/// </summary>
internal sealed record RecoveryMarker<T>(T Manifest);
