using System.Windows;
using System.Windows.Controls;

namespace TorriTor.Controls;

/// A ScrollViewer whose Padding is replaced by <see cref="CompactPadding"/> while that is
/// set; any left/right imbalance of the declared padding is carried over onto the
/// compact value.
public sealed class InputContentHost : ScrollViewer
{
    /// <summary>
    /// Changing CompactPadding recoerces Padding, so the compact value applies or drops at once
    /// without the declared padding being set again.
    /// </summary>
    public static readonly DependencyProperty CompactPaddingProperty = DependencyProperty.Register(
        nameof(CompactPadding), typeof(Thickness?), typeof(InputContentHost),
        new FrameworkPropertyMetadata(null,
            (DependencyObject host, DependencyPropertyChangedEventArgs _) =>
                host.CoerceValue(Control.PaddingProperty)));

    public Thickness? CompactPadding
    {
        get => (Thickness?)GetValue(CompactPaddingProperty);
        set => SetValue(CompactPaddingProperty, value);
    }

    static InputContentHost()
    {
        // Coercion keeps the declared Padding as the base value and only changes the effective
        // one, so clearing CompactPadding brings the declared value back.
        Control.PaddingProperty.OverrideMetadata(
            typeof(InputContentHost),
            new FrameworkPropertyMetadata(default(Thickness), null,
                (DependencyObject host, object padding) =>
                    Compact(((InputContentHost)host).CompactPadding, (Thickness)padding)));
    }

    /// Without a compact padding the declared padding stands. With one, the compact value
    /// is used, and whichever side of the declared padding exceeds the other keeps that
    /// excess on top of the compact value.
    private static object Compact(Thickness? compact, Thickness declared)
    {
        // For example, declared 12,0,4,0 with compact 2,2,2,2 gives 10,2,2,2: the left side keeps
        // its 8 extra. Top and bottom come from the compact value alone.
        return compact is { } slot
            ? new Thickness(
                slot.Left + Math.Max(0, declared.Left - declared.Right),
                slot.Top,
                slot.Right + Math.Max(0, declared.Right - declared.Left),
                slot.Bottom)
            : declared;
    }
}
