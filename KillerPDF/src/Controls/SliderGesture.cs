/*
 * Turns the stream of value changes from one slider drag, click or key press into a single
 * gesture. Starts returns true only for the first call after a gesture ends and false for the
 * rest. Each end-of-interaction event clears the shared flag, so the next call opens a new
 * gesture. Every preview wheel event also clears it, so each wheel notch counts as its own
 * gesture.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace KillerPDF.Controls;

internal sealed class SliderGesture
{
    private bool _open;

    public SliderGesture(Slider slider)
    {
        ArgumentNullException.ThrowIfNull(slider);
        // The handlers are registered with handledEventsToo so that the flag still resets when the
        // slider or its thumb has already marked the event handled.
        slider.AddHandler(Thumb.DragCompletedEvent,
                          new DragCompletedEventHandler(
                              (_, _) => _open = false),
                          handledEventsToo: true);
        slider.AddHandler(UIElement.PreviewMouseLeftButtonUpEvent,
                          new MouseButtonEventHandler(
                              (_, _) => _open = false),
                          handledEventsToo: true);
        slider.AddHandler(UIElement.KeyUpEvent,
                          new KeyEventHandler(
                              (_, _) => _open = false),
                          handledEventsToo: true);
        slider.AddHandler(UIElement.LostKeyboardFocusEvent,
                          new KeyboardFocusChangedEventHandler(
                              (_, _) => _open = false),
                          handledEventsToo: true);
        slider.AddHandler(UIElement.PreviewMouseWheelEvent,
                          new MouseWheelEventHandler(
                              (_, _) => _open = false),
                          handledEventsToo: true);
    }

    public bool Starts()
    {
        if (_open)
        {
            return false;
        }

        _open = true;
        return true;
    }
}
