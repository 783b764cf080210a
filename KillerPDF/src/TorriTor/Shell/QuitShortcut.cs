using System;
using System.Windows;
using System.Windows.Input;

namespace TorriTor.Shell;

/// <summary>Ctrl+Q for the windows a tool hides instead of closing.</summary>
public static class QuitShortcut
{
    /// <summary>The command the quit shortcut carries.</summary>
    public static RoutedCommand Command { get; } =
        new("Quit", typeof(QuitShortcut));

    /// <summary>Gives this window the exit the keyboard reaches it by, instead of hiding.</summary>
    public static void Attach(Window window, Action requestQuit)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(requestQuit);
        // Added to the window's own bindings, so Ctrl+Q works only while focus is inside this
        // window.
        window.InputBindings.Add(new KeyBinding(Command, Key.Q, ModifierKeys.Control));
        window.CommandBindings.Add(new CommandBinding(Command, (_, e) =>
        {
            // Marked handled first, so no outer binding also acts on the same key press.
            e.Handled = true;
            requestQuit();
        }));
    }
}
