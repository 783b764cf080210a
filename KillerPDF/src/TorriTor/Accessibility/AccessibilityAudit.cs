using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;

namespace TorriTor.Accessibility;

/// <summary>
/// Checks a loaded window for controls a screen reader cannot name: focusable, visible controls
/// whose automation name comes out empty. Each one is written to the trace with its window, type
/// and AutomationId.
/// </summary>
internal static class AccessibilityAudit
{
    internal static void Record(Window window)
    {
        foreach (Control control in Controls(window))
        {
            if (!control.Focusable || !control.IsVisible || control is Window) continue;
            AutomationPeer? peer = UIElementAutomationPeer.CreatePeerForElement(control);
            if (peer is null || !string.IsNullOrWhiteSpace(peer.GetName())) continue;
            Trace.WriteLine($"Accessibility: \"{window.Title}\" has an unnamed {control.GetType().Name} (AutomationId \"{AutomationProperties.GetAutomationId(control)}\").");
        }
    }

    private static IEnumerable<Control> Controls(DependencyObject root)
    {
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
        {
            DependencyObject child = VisualTreeHelper.GetChild(root, i);
            if (child is Control control) yield return control;
            foreach (Control inner in Controls(child)) yield return inner;
        }
    }
}
