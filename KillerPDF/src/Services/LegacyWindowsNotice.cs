namespace KillerPDF.Services;

/// <summary>
/// Decides whether a pre-Windows-10 plain launch gets the one legacy
/// acknowledgement before the shell's normal diagnostic/upgrade decision.
/// </summary>
internal static class LegacyWindowsNotice
{
    internal static readonly Version MinimumWindows = new(10, 0);
    private static int _claimed;

    internal static bool ShouldShow(Version osVersion, LaunchSurface surface)
        => surface == LaunchSurface.Window && osVersion < MinimumWindows;

    /// <summary>
    /// The exchange makes only the first qualifying call in the process return true, even when
    /// threads race.
    /// </summary>
    internal static bool TryClaim(Version osVersion, LaunchSurface surface)
        => ShouldShow(osVersion, surface) &&
            Interlocked.Exchange(ref _claimed, 1) == 0;
}
