using System;
using System.Windows.Input;

namespace KillerPDF.Services;

/// <summary>
/// Pure decisions for the open text box: what Enter does, and whether a press, a focus move or a
/// deferred commit ends the edit.
/// </summary>
internal static class TextEnterKeys
{
    /// <summary>Application setting key for the Enter default.</summary>
    internal const string SettingKey = "TextEnterCommits";

    /// <summary>
    /// Decides what Enter does during a text edit. Alt or Windows leave the key alone,
    /// Ctrl+Enter always commits, Shift+Enter always starts a new line, and plain Enter
    /// follows the setting.
    /// </summary>
    internal static TextEnterAction Decide(Key key, ModifierKeys modifiers, bool enterCommits)
    {
        if (key != Key.Enter) return TextEnterAction.None;
        // Checked first, so Ctrl+Alt+Enter or Win+Shift+Enter do nothing instead of committing or
        // breaking the line.
        if ((modifiers & (ModifierKeys.Alt | ModifierKeys.Windows)) != 0) return TextEnterAction.None;
        // Control outranks Shift, so Ctrl+Shift+Enter commits.
        if ((modifiers & ModifierKeys.Control) != 0) return TextEnterAction.Commit;
        if ((modifiers & ModifierKeys.Shift) != 0) return TextEnterAction.NewLine;
        return enterCommits ? TextEnterAction.Commit : TextEnterAction.NewLine;
    }

    /// <summary>
    /// Whether leaving an open box applies it: when it holds text, or a cover or direct
    /// edit is still pending, so focus loss never throws away typed work.
    /// </summary>
    internal static bool CommitsOnLeave(bool hasText, bool pendingCover, bool pendingDirectEdit)
        => hasText || pendingCover || pendingDirectEdit;

    /// <summary>
    /// Whether a press counts as leaving the edit: not on the box, its resize corner, the
    /// options bar, inside a popup, while an options drop-down is open, or mid-resize.
    /// </summary>
    internal static bool PressLeavesEdit(bool onBox, bool onResizeCorner, bool onOptionsBar,
        bool inPopup, bool optionsDropDownOpen, bool resizing)
        => !(onBox || onResizeCorner || onOptionsBar || inPopup || optionsDropDownOpen || resizing);

    /// <summary>
    /// Whether a focus move counts as leaving the edit: not into the options bar, a popup,
    /// an open options drop-down or an open options menu.
    /// </summary>
    internal static bool FocusMoveLeavesEdit(bool focusInBar, bool focusInPopup,
        bool optionsDropDownOpen, bool optionsMenuOpen)
        => !(focusInBar || focusInPopup || optionsDropDownOpen || optionsMenuOpen);

    /// <summary>
    /// Whether a deferred leave-commit still applies when its dispatcher turn runs: only
    /// when the box that was left is still the active one, so a box already committed and
    /// closed, or a fresh edit in another box, is not committed a second time.
    /// </summary>
    internal static bool LateCommitStillApplies(object activeBox, object boxThatLeft)
        => activeBox is not null && activeBox == boxThatLeft;
}

/// <summary>
/// The Enter-mode setting's source of truth. The read/write delegates encode the
/// setting's storage, and <see cref="Changed"/> tells every listener when it changes.
/// </summary>
internal sealed class TextEnterModeStore
{
    private readonly Func<string> read;
    private readonly Action<string> write;
    /// <summary>
    /// Null until the first read. The stored value is then read once and cached for the store's
    /// lifetime.
    /// </summary>
    private bool? _enterCommits;

    public TextEnterModeStore(Func<string> read, Action<string> write)
    {
        this.read = read;
        this.write = write;
    }

    /// <summary>
    /// Raised by <see cref="Set"/> after the value changes - only when it changes.
    /// </summary>
    internal event Action? Changed;

    internal bool EnterCommits
    {
        get
        {
            // Any stored value other than "1", null included, means plain Enter starts a new line.
            _enterCommits ??= read() == "1";
            return _enterCommits.Value;
        }
    }

    internal void Set(bool enterCommits)
    {
        // The getter loads the cache first, so setting the current value neither writes storage
        // nor raises Changed.
        if (EnterCommits == enterCommits) return;
        // The cache is updated before writing and notifying, so listeners that read EnterCommits
        // see the new value.
        _enterCommits = enterCommits;
        write(enterCommits ? "1" : "0");
        Changed?.Invoke();
    }
}
