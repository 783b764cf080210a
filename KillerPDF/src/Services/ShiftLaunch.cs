using System;
using System.Runtime.InteropServices;

namespace KillerPDF.Services;

/// <summary>
/// Launching a PDF normally comes back to the one already-running window.
/// Holding Shift at that moment means the opposite: open it in its own window.
/// The path is then forwarded wrapped in <see cref="Marker"/>, and the
/// receiving side recognises it through <see cref="TryUnmark"/>.
/// </summary>
internal static class ShiftLaunch
{
    /// <summary>
    /// A prefix that a plain file path is not expected to begin with.
    /// </summary>
    private const string Marker = "::KILLERPDF_NEW_WINDOW::";
    private const int VkShift = 0x10;

    /// <summary>The period after start within which a launch whose primary
    /// started with Shift held does not open a new window.</summary>
    internal static readonly TimeSpan JoinPeriod = TimeSpan.FromSeconds(10);

    [DllImport("user32.dll", ExactSpelling = true)]
    private static extern short GetAsyncKeyState(int key);

    /// <summary>Whether Shift is physically held right now — the instantaneous
    /// state, in contrast to <c>GetKeyState</c>'s thread-message-synchronous
    /// state, which for a window-less process always reflects "key up" no
    /// matter what's actually pressed.</summary>
    internal static bool ShiftHeld() => (GetAsyncKeyState(VkShift) & 0x8000) != 0;

    internal static string Mark(string path) => Marker + path;

    internal static bool TryUnmark(string message, out string path)
    {
        path = "";
        // A message that is only the marker is rejected, so a match never yields an empty path.
        if (!message.StartsWith(Marker, StringComparison.Ordinal) || message.Length == Marker.Length)
            return false;
        path = message[Marker.Length..];
        return true;
    }

    /// <summary>Whether a new window is opened: when the primary did not start
    /// with Shift held, or once <see cref="JoinPeriod"/> has passed.</summary>
    internal static bool OpensNewWindow(bool primaryStartedWithShift, TimeSpan sinceStart) =>
        !primaryStartedWithShift || sinceStart >= JoinPeriod;
}
