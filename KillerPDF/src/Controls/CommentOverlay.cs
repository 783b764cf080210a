using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Input;

namespace KillerPDF.Controls;

/// <summary>
/// An unseen element over a comment or mark of a page, exposed to automation by its description
/// (ReadingAnnotationText) and reached with Tab, as a link's overlay is. The pointer passes through
/// it to the page and its tools.
/// </summary>
internal sealed class CommentOverlay : FrameworkElement
{
    internal CommentOverlay(string description)
    {
        AutomationProperties.SetName(this, description);
        IsHitTestVisible = false;
        Focusable = true;
        KeyboardNavigation.SetIsTabStop(this, true);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    private sealed class Peer(CommentOverlay owner) : FrameworkElementAutomationPeer(owner)
    {
        protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Text;

        protected override string GetClassNameCore() => "PdfComment";

        protected override bool IsControlElementCore() => true;

        protected override bool IsContentElementCore() => true;
    }
}
