using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace KillerPDF;

/// <summary>Shared window-chrome helpers. Windows ease out on close with a
/// 150 ms / QuadraticEase (EaseOut) fade.</summary>
internal static class WindowFx
{
    public const int FadeMs = 150;

    /// <summary>Fade this window from its current opacity to 0 before it really closes.
    /// Hook this before ShowDialog()/Show(). The DialogResult set when closing starts is kept
    /// and restored once the fade is done.</summary>
    public static void EnableFadeClose(Window w, int ms = FadeMs)
    {
        // State lives in these closure locals, so each call gives its window its own flags;
        // calling twice attaches a second, independent fade.
        bool fading = false, readyToClose = false, closed = false;
        bool? result = null;   // captured from DialogResult the instant Closing fires, so a click's
                               // result (OK → true, Cancel/X → false) is preserved while we fade
        w.Closed += (_, _) => closed = true;   // the window actually closed (via Close() or DialogResult)
        w.Closing += (s, e) =>
        {
            // The Close() issued after the fade re-enters Closing, and this flag lets that pass
            // through.
            if (readyToClose) return;
            if (result == null) result = w.DialogResult;   // still null here → treat as a Cancel/X close
            e.Cancel = true;                               // hold the window open while we fade it out
            // A further close request during the fade is still cancelled but does not start a
            // second animation.
            if (fading) return;
            fading = true;
            var fo = new DoubleAnimation(w.Opacity, 0, new Duration(TimeSpan.FromMilliseconds(ms)))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            fo.Completed += (_, _) =>
            {
                readyToClose = true;
                // Release the close now that the fade is done, restoring the captured DialogResult.
                if (result.HasValue && w.DialogResult != result)
                    try { w.DialogResult = result; } catch (InvalidOperationException) { /* not modal — nothing */ }
                // Setting DialogResult on a modal window already closes it, and the Closed flag
                // stops a second Close().
                if (!closed) w.Close();
            };
            // The fade starts from the current opacity, so a partly transparent window still takes
            // the full duration.
            w.BeginAnimation(UIElement.OpacityProperty, fo);
        };
    }
}
