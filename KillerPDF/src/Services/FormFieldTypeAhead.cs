using System.Windows.Input;

namespace KillerPDF.Services;

/// <summary>
/// Decides whether a keystroke in a static form's field selector should put the field straight into edit mode.
/// </summary>
static class FormFieldTypeAhead
{
    /// <summary>
    /// True for a key that carries a visible, non-space character. Input with Control, Alt or Windows held, an
    /// unknown key and IME processing never start editing.
    /// </summary>
    internal static bool StartsEditing(Key key, ModifierKeys modifiers, char typed)
    {
        if ((modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0) return false;
        if (key is Key.None or Key.ImeProcessed) return false;
        // '\0' means no character arrived. Shift is not excluded, so Shift+A starts editing, while
        // a space or Tab never does.
        return typed is not '\0' && !char.IsControl(typed) && !char.IsWhiteSpace(typed);
    }
}
