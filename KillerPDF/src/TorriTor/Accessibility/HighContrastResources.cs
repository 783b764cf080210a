using System.Windows;

namespace TorriTor.Accessibility;

/// <summary>
/// Marks the part of a window that is drawn with high-contrast resources. It inherits, so setting
/// it on a window marks everything inside.
/// </summary>
internal static class HighContrastResources
{
    internal static readonly DependencyProperty IsActiveProperty = DependencyProperty.RegisterAttached(
        "IsActive", typeof(bool), typeof(HighContrastResources),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    internal static bool GetIsActive(DependencyObject element) => (bool)element.GetValue(IsActiveProperty);
}
