using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;

namespace KillerPDF.Controls;

// A focusable overlay over a PDF link, exposed to automation as a Hyperlink rather than an
// anonymous element, and followed with Enter.
internal sealed class LinkOverlay : Canvas
{
    private readonly Action _follow;

    /// <summary>
    /// follow runs for both the Enter key and the automation Invoke pattern.
    /// </summary>
    internal LinkOverlay(Action follow)
    {
        _follow = follow;
        // A Canvas cannot take focus by default. Both settings are needed to put the overlay in
        // the Tab order.
        Focusable = true;
        KeyboardNavigation.SetIsTabStop(this, true);
    }

    // Shared by the Enter key and the automation Invoke pattern.
    internal void Follow() => _follow();

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // The base class and class handlers go first. If either has already handled the key, the
        // link is not followed a second time.
        base.OnKeyDown(e);
        if (e.Handled || e.Key != Key.Enter)
        {
            return;
        }

        Follow();
        e.Handled = true;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new Peer(this);

    private sealed class Peer(LinkOverlay owner) : FrameworkElementAutomationPeer(owner), IInvokeProvider
    {
        protected override AutomationControlType GetAutomationControlTypeCore()
            => AutomationControlType.Hyperlink;

        protected override string GetClassNameCore() => "PdfLink";

        protected override bool IsControlElementCore() => true;

        protected override bool IsKeyboardFocusableCore() => true;

        // The control has no Content, so the default name is empty; the tooltip stands in.
        protected override string GetNameCore()
            => base.GetNameCore() is { Length: > 0 } name
                ? name
                : Owner.GetValue(ToolTipProperty) as string ?? string.Empty;

        /// <summary>
        /// Returning the peer itself for Invoke lets a screen reader activate the link. Every other
        /// pattern falls back to the base peer.
        /// </summary>
        public override object? GetPattern(PatternInterface patternInterface)
            => patternInterface == PatternInterface.Invoke ? this : base.GetPattern(patternInterface);

        public void Invoke() => ((LinkOverlay)Owner).Follow();
    }
}
