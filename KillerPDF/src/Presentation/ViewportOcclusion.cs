using System.Windows;

namespace KillerPDF.Presentation;

/// <summary>
/// Marks chrome that floats over the document viewport (a floating tool bar, its grip), so the
/// viewer can treat the area under it as covered.
/// </summary>
internal static class ViewportOcclusion
{
    internal static readonly DependencyProperty OccludesProperty =
        DependencyProperty.RegisterAttached("Occludes", typeof(bool), typeof(ViewportOcclusion), new PropertyMetadata(false));

    internal static bool GetOccludes(UIElement element) => (bool)element.GetValue(OccludesProperty);

    internal static void SetOccludes(UIElement element, bool value) => element.SetValue(OccludesProperty, value);
}
