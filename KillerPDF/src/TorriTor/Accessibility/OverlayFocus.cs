using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TorriTor.Accessibility;

/// <summary>
/// Keeps keyboard focus, and so assistive-technology focus, trapped inside a window's modal
/// overlays. Tab and Ctrl+Tab cycle within each overlay's own controls, and arrow navigation
/// stays contained there. The previous focus comes back when an overlay closes.
/// </summary>
internal sealed class OverlayFocus
{
    /// <summary>
    /// The window whose focus changes are fenced; overlays shown in any other window are ignored by
    /// the preview handler.
    /// </summary>
    private readonly Window _window;
    /// <summary>
    /// Open overlays in the order they became visible; the last entry is the top one and the only
    /// one that fences focus.
    /// </summary>
    private readonly List<Entry> _open = new();
    /// <summary>
    /// Kept after closing so an overlay opened right after another closes can skip past focus still
    /// stranded inside the closed one.
    /// </summary>
    private Entry _lastClosed;

    public OverlayFocus(Window window)
    {
        _window = window;
        window.PreviewGotKeyboardFocus += OnPreviewGotKeyboardFocus;
    }

    /// <summary>Registers overlays whose focus must stay inside. Returns the receiver.</summary>
    public OverlayFocus Track(params UIElement[] overlays)
    {
        foreach (var overlay in overlays)
        {
            // Only fill in navigation modes the overlay does not set locally, so explicit settings
            // in markup win.
            if (overlay.ReadLocalValue(KeyboardNavigation.TabNavigationProperty) == DependencyProperty.UnsetValue)
                KeyboardNavigation.SetTabNavigation(overlay, KeyboardNavigationMode.Cycle);
            if (overlay.ReadLocalValue(KeyboardNavigation.ControlTabNavigationProperty) == DependencyProperty.UnsetValue)
                KeyboardNavigation.SetControlTabNavigation(overlay, KeyboardNavigationMode.Cycle);
            if (overlay.ReadLocalValue(KeyboardNavigation.DirectionalNavigationProperty) == DependencyProperty.UnsetValue)
                KeyboardNavigation.SetDirectionalNavigation(overlay, KeyboardNavigationMode.Contained);

            // Subscribed once per call; tracking the same overlay twice would run Opened and
            // Closed twice per change.
            overlay.IsVisibleChanged += OnOverlayVisibleChanged;
            // An overlay already showing when tracked is treated as just opened, since no
            // visibility change will arrive for it.
            if (overlay.IsVisible)
                Opened(overlay);
        }
        return this;
    }

    private Entry Top => _open.Count > 0 ? _open[_open.Count - 1] : null;

    private void OnOverlayVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (sender is not UIElement overlay)
            return;
        if ((bool)e.NewValue)
            Opened(overlay);
        else
            Closed(overlay);
    }

    private void Opened(UIElement overlay)
    {
        // Reopening an overlay moves it to the top instead of adding a second entry.
        var existing = IndexOf(overlay);
        if (existing >= 0)
            _open.RemoveAt(existing);

        // Remember what held keyboard focus before this overlay took the window over. If focus
        // sits inside another open overlay, or inside the one that just closed, remember what
        // that overlay had remembered instead, so focus never returns behind a modal.
        IInputElement previous = Keyboard.FocusedElement;
        foreach (var open in _open)
        {
            if (Contains(open.Overlay, previous as DependencyObject))
            {
                previous = open.Previous;
                break;
            }
        }
        // Runs after the open-overlay scan because the closed overlay is no longer in the list.
        if (_lastClosed != null && Contains(_lastClosed.Overlay, previous as DependencyObject))
            previous = _lastClosed.Previous;

        _open.Add(new Entry(overlay, previous));

        // Deferred to input priority so the overlay has been laid out and its children are visible
        // before focus is moved into it.
        overlay.Dispatcher.BeginInvoke(DispatcherPriority.Input,
            new System.Action(() => FocusInto(overlay)));
    }

    private void Closed(UIElement overlay)
    {
        var index = IndexOf(overlay);
        if (index < 0)
            return;

        var entry = _open[index];
        // Read before the removal, which would shift the count.
        bool wasTop = index == _open.Count - 1;
        _open.RemoveAt(index);
        // Remembered even for a lower overlay, so a reopen that follows can still see through it.
        _lastClosed = entry;

        // Closing a lower modal: focus belongs to the one on top, nothing to give back.
        if (!wasTop)
            return;

        // Return focus only when it is still stranded: nowhere, on the window, inside the
        // closed overlay, or on an element that is no longer visible. A move that already
        // took focus somewhere else is left alone.
        overlay.Dispatcher.BeginInvoke(DispatcherPriority.Input,
            new System.Action(() =>
            {
                // Another overlay still open takes focus instead of the closed one's remembered
                // element.
                var shown = Top;
                if (shown != null)
                {
                    FocusInto(shown.Overlay);
                    return;
                }

                var focused = Keyboard.FocusedElement as DependencyObject;
                bool stranded = focused == null || focused == _window || Contains(entry.Overlay, focused)
                    || (focused is UIElement element && !element.IsVisible);
                // Focus is only given back when the remembered element can take it now; otherwise
                // it stays where it is.
                if (stranded && CanRestore(entry.Previous))
                    Keyboard.Focus(entry.Previous);
            }));
    }

    private void OnPreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        var top = Top;
        // With no visible top overlay, focus moves freely.
        if (top == null || !top.Overlay.IsVisible || e.NewFocus is not DependencyObject target)
            return;

        // An overlay that lives in a different window is not fenced by this one.
        if (Window.GetWindow(top.Overlay) != _window)
            return;
        // Moves within the top overlay, including its popups and context menus, are allowed.
        if (Contains(top.Overlay, target))
            return;

        // Cancels a focus move that would leave the top overlay.
        e.Handled = true;
        // If focus is already inside the overlay, cancelling is enough; otherwise it is pulled
        // back in after the current input is processed.
        if (!Contains(top.Overlay, Keyboard.FocusedElement as DependencyObject))
        {
            top.Overlay.Dispatcher.BeginInvoke(DispatcherPriority.Input,
                new System.Action(() => FocusInto(top.Overlay)));
        }
    }

    /// <summary>
    /// Takes focus into an opened overlay: the keyboard engine places it on the overlay's first
    /// stop, falling back to the first focusable control when the engine cannot reach it.
    /// </summary>
    private void FocusInto(UIElement overlay)
    {
        // Only the current top overlay, and only while it is showing.
        if (!overlay.IsVisible || !ReferenceEquals(Top?.Overlay, overlay))
            return;
        // Focus already inside the overlay is left where it is.
        if (Contains(overlay, Keyboard.FocusedElement as DependencyObject))
            return;

        // The engine's move can report success yet land outside the overlay, so the result is
        // checked before stopping.
        if (overlay.MoveFocus(new TraversalRequest(FocusNavigationDirection.First))
            && Contains(overlay, Keyboard.FocusedElement as DependencyObject))
        {
            return;
        }

        // Depth-first in visual order: the first visible, enabled, focusable tab stop wins, and a
        // visible container that is not a stop is searched inside.
        var first = FirstFocusable(overlay);
        if (first != null)
            Keyboard.Focus(first);
    }

    private int IndexOf(UIElement overlay)
    {
        for (int i = 0; i < _open.Count; i++)
        {
            if (ReferenceEquals(_open[i].Overlay, overlay))
                return i;
        }
        return -1;
    }

    private static UIElement FirstFocusable(DependencyObject parent)
    {
        int count = VisualTreeHelper.GetChildrenCount(parent);
        for (int i = 0; i < count; i++)
        {
            if (VisualTreeHelper.GetChild(parent, i) is not UIElement element || !element.IsVisible)
                continue;

            if (element.Focusable && element.IsEnabled && KeyboardNavigation.GetIsTabStop(element))
                return element;

            if (FirstFocusable(element) is { } nested)
                return nested;
        }
        return null;
    }

    /// <summary>
    /// Whether a captured focus target can take focus now: an element must be visible, enabled
    /// and focusable; a FrameworkContentElement must be enabled and focusable and still hosted
    /// under a visible element.
    /// </summary>
    private static bool CanRestore(IInputElement target)
    {
        // A UIElement needs its own visibility; content elements have none and are judged by their
        // host.
        if (target is UIElement element)
            return element.IsVisible && element.IsEnabled && element.Focusable;
        if (target is FrameworkContentElement content && content.IsEnabled && content.Focusable)
        {
            var parent = content.Parent;
            // Climbs through nested content elements to the first non-content parent.
            while (parent is FrameworkContentElement inner)
                parent = inner.Parent;
            return parent is UIElement host && host.IsVisible;
        }
        return false;
    }

    /// <summary>
    /// Whether a node lies inside the overlay. Context menus count by their placement target,
    /// popup content by its popup, and everything else by its visual or logical parent.
    /// </summary>
    private static bool Contains(UIElement overlay, DependencyObject node)
    {
        // The depth cap stops the walk if a placement target or parent chain ever loops back on
        // itself.
        for (int depth = 0; node != null && depth < 4_096; depth++)
        {
            if (ReferenceEquals(node, overlay))
                return true;

            if (node is ContextMenu menu)
            {
                // A context menu is not in the overlay's tree, so it is judged by the element it
                // opened from.
                node = menu.PlacementTarget;
                continue;
            }

            var logicalParent = LogicalTreeHelper.GetParent(node);
            // Popup content has its own visual root; stepping to the popup keeps the walk inside
            // the tree that owns it.
            if (logicalParent is Popup popup)
            {
                node = popup;
                continue;
            }

            // Visual parent first, with the logical parent as fallback at a visual root or for
            // non-visual nodes such as content elements.
            node = node is Visual
                ? (VisualTreeHelper.GetParent(node) ?? logicalParent)
                : logicalParent;
        }
        return false;
    }

    private sealed class Entry
    {
        public Entry(UIElement overlay, IInputElement previous)
        {
            Overlay = overlay;
            Previous = previous;
        }

        public UIElement Overlay { get; }
        public IInputElement Previous { get; }
    }
}
