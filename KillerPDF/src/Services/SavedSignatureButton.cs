using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;

namespace KillerPDF.Services;

/// A saved signature's button: a mouse press acts at once with its event, and a click from the
/// keyboard acts without one.
internal sealed class SavedSignatureButton : Button
{
    public SavedSignatureButton(string name, Action<MouseButtonEventArgs?> activate)
    {
        AutomationProperties.SetName(this, name);
        PreviewMouseLeftButtonDown += (_, e) =>
        {
            // Handled stops the press from going on to become a Click, so one press acts once.
            e.Handled = true;
            activate(e);
        };
        // Reached from the keyboard or automation, which have no mouse event to pass.
        Click += (_, _) => activate(null);
    }
}
