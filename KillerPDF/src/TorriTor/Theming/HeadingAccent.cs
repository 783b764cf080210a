/*
 * Two attached behaviours give accent-coloured TextBlocks a shader effect that is bound to their
 * Foreground. HeadingAccent is switched on per element. It points the foreground at the AccentLogo
 * resource and binds Effect through a converter that returns Bevel.For for the text's font size.
 * Once Initialize has run, AccentShadow watches SizeChanged on every TextBlock. On a text's first
 * size change it either binds Effect to a cached, frozen Outline for the current DPI scale, or
 * parks the text in a weak list until Refresh runs under a theme that wants outlines. AccentShadow
 * skips any text whose Effect already has a value or binding, so a HeadingAccent heading keeps its
 * bevel.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Media = System.Windows.Media;

namespace TorriTor.Theming;

/// <summary>
/// Paints a heading selected with <c>HeadingAccent.Enabled="True"</c> in the theme's
/// AccentLogo brush and gives it a bevel effect. Turning it off clears both.
/// </summary>
public static class HeadingAccent
{
    /// <summary>
    /// Defaults to false, so the change callback runs only when a value that differs from the
    /// current one is set.
    /// </summary>
    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        "Enabled",
        typeof(bool),
        typeof(HeadingAccent),
        new PropertyMetadata(false, OnEnabledChanged));

    public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);

    /// <summary>
    /// One converter instance serves every heading; the heading itself is passed as the converter
    /// parameter so the converter can read its font size.
    /// </summary>
    private static readonly IValueConverter Converter = new HeadingOutlineConverter();

    private static void OnEnabledChanged(DependencyObject element, DependencyPropertyChangedEventArgs args)
    {
        // Setting the property on anything other than a TextBlock is silently ignored.
        if (element is not TextBlock text)
            return;

        // Detach first either way, so turning it on twice does not subscribe twice.
        text.Loaded -= RefreshOutline;
        // The -= on a handler that was never attached does nothing, so detaching is harmless on
        // the first enable.
        text.SizeChanged -= RefreshOutline;

        // Turning the property off removes the local foreground and the Effect binding, so the
        // text falls back to its inherited or styled values.
        if (!(bool)args.NewValue)
        {
            text.ClearValue(TextBlock.ForegroundProperty);
            text.ClearValue(UIElement.EffectProperty);
            return;
        }

        // A dynamic resource reference, so a theme swap that replaces AccentLogo changes
        // Foreground and re-runs the Effect binding's converter without further code.
        text.SetResourceReference(TextBlock.ForegroundProperty, "AccentLogo");
        // The binding source is the text's own Foreground, so the converter sees the brush that is
        // actually in effect and yields null for a non-solid brush.
        text.SetBinding(
            UIElement.EffectProperty,
            new Binding("Foreground")
            {
                RelativeSource = RelativeSource.Self,
                Converter = Converter,
                ConverterParameter = text,
            });

        // Re-evaluate the effect once the text is loaded and whenever its size changes.
        text.Loaded += RefreshOutline;
        // Font size can change without Foreground changing, and the binding only re-converts when
        // Foreground changes, so these handlers force a fresh conversion.
        text.SizeChanged += RefreshOutline;
    }

    /// <summary>
    /// One method serves both events because SizeChangedEventArgs derives from RoutedEventArgs; the
    /// null-conditional covers a text whose binding has been cleared.
    /// </summary>
    private static void RefreshOutline(object sender, RoutedEventArgs args)
    {
        ((TextBlock)sender).GetBindingExpression(UIElement.EffectProperty)?.UpdateTarget();
    }

    private sealed class HeadingOutlineConverter : IValueConverter
    {
        /// <summary>
        /// Returns null, which means no effect at all, in High Contrast or for a gradient or null
        /// brush; otherwise it returns whatever Bevel.For builds from the text and its FontSize.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // No bevel in High Contrast or for a foreground that is not a solid brush.
            if (SystemParameters.HighContrast || value is not SolidColorBrush)
                return null;

            return parameter is not TextBlock text
                ? null
                : Bevel.For(text, text.FontSize);
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }
}

/// <summary>
/// Gives any TextBlock whose foreground matches one of the theme's accent brushes a grey
/// outline, when the active theme asks for one. Texts measured while the theme wants no
/// outline are remembered weakly and bound by <see cref="Refresh"/>.
/// </summary>
internal static class AccentShadow
{
    /// <summary>
    /// Rim width in device-independent units; the converter multiplies it by the DPI scale, so 1.0
    /// at 150% becomes 1.5.
    /// </summary>
    internal const double RimWidth = 1.0;

    internal static readonly Media.Color RimColor = Media.Color.FromRgb(0x5A, 0x5A, 0x5A);

    /// <summary>
    /// Shared by every outlined text, so its per-scale cache below is effectively global.
    /// </summary>
    private static readonly IValueConverter Converter = new OutlineConverter();
    /// <summary>
    /// Set on a text's first size change so the text is classified only once; later size changes
    /// only check for a DPI change.
    /// </summary>
    private static readonly DependencyProperty TrackedProperty = DependencyProperty.RegisterAttached(
        "Tracked", typeof(bool), typeof(AccentShadow), new PropertyMetadata(false));
    /// <summary>
    /// Resource keys whose brush colours count as accent colours; Applies compares colours, not
    /// brush instances.
    /// </summary>
    private static readonly string[] AccentKeys =
    {
        "PrimaryBrush",
        "PrimaryHoverBrush",
        "PrimaryPressedBrush",
        "AccentLogo",
        "OutlineBtnBrush",
        "HeaderLineBrush",
        "SelectionAccent",
        "RadioAccent",
    };

    /// <summary>
    /// Texts seen while the theme wanted no outline, held weakly so they can still be
    /// collected, and drained by <see cref="Refresh"/>.
    /// </summary>
    private static readonly List<WeakReference<TextBlock>> Waiting = new();
    /// <summary>
    /// The list size that triggers pruning of dead references; it grows with the surviving count so
    /// pruning is not repeated on every add.
    /// </summary>
    private static int _pruneAt = 256;
    private static bool _initialized;

    /// <summary>Hooks every TextBlock's size changes, once.</summary>
    internal static void Initialize()
    {
        if (_initialized)
            return;
        _initialized = true;

        // A class handler with handledEventsToo sees the size changes of every TextBlock in the
        // application, including ones a control has already marked handled.
        EventManager.RegisterClassHandler(
            typeof(TextBlock),
            FrameworkElement.SizeChangedEvent,
            new SizeChangedEventHandler(OnTextSizeChanged),
            handledEventsToo: true);
    }

    /// <summary>
    /// Whether the active theme wants an accent outline at all: a positive
    /// WordmarkAccentShadowOpacity resource.
    /// </summary>
    internal static bool ThemeWantsOutline()
    {
        // The resource must be boxed as a double: an int value, a missing key or no Application
        // gives false. For example 0.35 gives true and 0 gives false.
        if (Application.Current is { } app && app.TryFindResource("WordmarkAccentShadowOpacity") is double opacity)
            return opacity > 0d;
        return false;
    }

    /// <summary>
    /// Binds the texts that were waiting for a theme that wants the outline.
    /// </summary>
    internal static void Refresh()
    {
        // Under a theme without outlines the waiting list is kept as it is for a later call.
        if (!ThemeWantsOutline())
            return;

        // Copied and cleared before binding, so the list is empty while the texts are bound;
        // references whose texts were collected are just dropped.
        var waiting = Waiting.ToArray();
        Waiting.Clear();
        foreach (var reference in waiting)
        {
            if (reference.TryGetTarget(out var text))
                Bind(text);
        }

        // The list is now empty, so the prune threshold goes back to its starting size.
        _pruneAt = 256;
    }

    private static void OnTextSizeChanged(object sender, SizeChangedEventArgs args)
    {
        if (sender is not TextBlock text)
            return;

        // Texts that are already tracked come here on every resize, so this path only compares the
        // recorded scale with the current DPI.
        if (text.GetValue(TrackedProperty) is true)
        {
            // Already seen: rebuild the outline when the text now sits at a different DPI.
            if (BindingOperations.IsDataBound(text, UIElement.EffectProperty) &&
                text.GetValue(ScaleProperty) is double bound &&
                bound != VisualTreeHelper.GetDpi(text).DpiScaleX)
            {
                // Re-running the converter records the new DPI and returns the Outline cached for
                // that scale.
                text.GetBindingExpression(UIElement.EffectProperty)?.UpdateTarget();
            }
            return;
        }

        text.SetValue(TrackedProperty, true);
        // A text with its own Effect, or one bound by HeadingAccent, is tracked but never
        // outlined.
        if (text.Effect is not null || BindingOperations.IsDataBound(text, UIElement.EffectProperty))
            return;

        if (!ThemeWantsOutline())
        {
            // Example: 256 waiting references of which 100 are dead leaves 156, and the next prune
            // happens at Math.Max(256, 312) = 312 entries.
            if (Waiting.Count >= _pruneAt)
            {
                // Discard only references whose texts are collected.
                Waiting.RemoveAll(w => !w.TryGetTarget(out _));
                _pruneAt = Math.Max(256, Waiting.Count * 2);
            }

            Waiting.Add(new WeakReference<TextBlock>(text));
            return;
        }

        Bind(text);
    }

    /// <summary>
    /// The same check as in OnTextSizeChanged is repeated because a waiting text may have gained an
    /// Effect before Refresh reaches it.
    /// </summary>
    private static void Bind(TextBlock text)
    {
        if (text.Effect is not null || BindingOperations.IsDataBound(text, UIElement.EffectProperty))
            return;

        // Binding to the text's own Foreground makes the outline appear or vanish as the brush
        // changes between accent and non-accent colours.
        text.SetBinding(
            UIElement.EffectProperty,
            new Binding("Foreground")
            {
                RelativeSource = RelativeSource.Self,
                Converter = Converter,
                ConverterParameter = text,
            });
    }

    /// <summary>
    /// True only for a solid brush whose colour equals one of the accent resources while the theme
    /// wants outlines; the resources are looked up again on each call, so theme swaps are picked
    /// up.
    /// </summary>
    internal static bool Applies(Media.Brush brush)
    {
        if (Application.Current is null || brush is not Media.SolidColorBrush solid)
            return false;
        if (!ThemeWantsOutline())
            return false;

        foreach (var key in AccentKeys)
        {
            // Keys that are missing or not solid brushes are skipped; the first colour match ends
            // the search.
            if (Application.Current.TryFindResource(key) is Media.SolidColorBrush brush_ && brush_.Color == solid.Color)
                return true;
        }
        return false;
    }

    private sealed class OutlineConverter : IValueConverter
    {
        /// <summary>
        /// Cache keyed by DPI scale: every text at 125% shares the same Outline, with radius 1.25.
        /// </summary>
        private readonly Dictionary<double, Outline> _byScale = new();

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // A null is returned before any scale is recorded, so a text with a non-accent
            // foreground keeps the scale it had before.
            if (!Applies(value as Media.Brush))
                return null;

            double scale = 1.0;
            if (parameter is TextBlock text)
            {
                // Record the DPI the outline was built for, so a later DPI change rebuilds it.
                double dpi = VisualTreeHelper.GetDpi(text).DpiScaleX;
                text.SetValue(ScaleProperty, dpi);
                // A zero DPI, such as for a text not yet in a presentation source, is recorded but
                // the outline is built at scale 1.0.
                if (dpi > 0)
                    scale = dpi;
            }

            if (!_byScale.TryGetValue(scale, out var effect))
            {
                // One frozen effect per scale factor, shared by every text at that scale.
                effect = new Outline(RimColor, RimWidth * scale);

                // Frozen so one instance can be assigned to many elements at once.
                if (effect.CanFreeze)
                    effect.Freeze();

                _byScale[scale] = effect;
            }
            return effect;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }

    /// <summary>
    /// Defaults to 0.0, which never equals a real DPI scale, so a text bound before the converter
    /// has recorded a scale is re-evaluated on its next resize.
    /// </summary>
    private static readonly DependencyProperty ScaleProperty =
        DependencyProperty.RegisterAttached("Scale", typeof(double), typeof(AccentShadow), new PropertyMetadata(0.0));

    internal sealed class Outline : Media.Effects.ShaderEffect
    {
        /// <summary>
        /// Sampler register 0 receives the rendered element as the shader's input texture.
        /// </summary>
        public static readonly DependencyProperty InputProperty = RegisterPixelShaderSamplerProperty(
            "Input", typeof(Outline), 0);

        /// <summary>
        /// The colour is sent to shader constant register 1 whenever the property changes.
        /// </summary>
        public static readonly DependencyProperty RimColorProperty = DependencyProperty.Register(
            "RimColor", typeof(Media.Color), typeof(Outline),
            new UIPropertyMetadata(Media.Colors.Black, PixelShaderConstantCallback(1)));

        /// <summary>
        /// The radius is sent to shader constant register 2; its default 1.0 matches the usual
        /// RimWidth at 100%.
        /// </summary>
        public static readonly DependencyProperty RadiusProperty = DependencyProperty.Register(
            "Radius", typeof(double), typeof(Outline),
            new UIPropertyMetadata(1.0, PixelShaderConstantCallback(2)));

        private static readonly byte[] Bytecode =
        {
            0, 2, 255, 255, 254, 255, 60, 0, 67, 84, 65, 66, 28, 0, 0, 0, 196, 0, 0, 0, 0, 2, 255, 255, 4, 0, 0, 0, 28, 0, 0, 0,
            0, 1, 0, 0, 189, 0, 0, 0, 108, 0, 0, 0, 2, 0, 0, 0, 1, 0, 2, 0, 116, 0, 0, 0, 0, 0, 0, 0, 132, 0, 0, 0,
            3, 0, 0, 0, 1, 0, 2, 0, 140, 0, 0, 0, 0, 0, 0, 0, 156, 0, 0, 0, 2, 0, 2, 0, 1, 0, 10, 0, 164, 0, 0, 0,
            0, 0, 0, 0, 180, 0, 0, 0, 2, 0, 1, 0, 1, 0, 6, 0, 116, 0, 0, 0, 0, 0, 0, 0, 100, 100, 120, 68, 100, 121, 0, 171,
            1, 0, 3, 0, 1, 0, 4, 0, 1, 0, 0, 0, 0, 0, 0, 0, 105, 110, 112, 117, 116, 0, 171, 171, 4, 0, 12, 0, 1, 0, 1, 0,
            1, 0, 0, 0, 0, 0, 0, 0, 114, 97, 100, 105, 117, 115, 0, 171, 0, 0, 3, 0, 1, 0, 1, 0, 1, 0, 0, 0, 0, 0, 0, 0,
            114, 105, 109, 67, 111, 108, 111, 114, 0, 112, 115, 95, 50, 95, 48, 0, 77, 105, 99, 114, 111, 115, 111, 102, 116, 32, 40, 82, 41, 32, 72, 76,
            83, 76, 32, 83, 104, 97, 100, 101, 114, 32, 67, 111, 109, 112, 105, 108, 101, 114, 32, 49, 48, 46, 49, 0, 81, 0, 0, 5, 3, 0, 15, 160,
            129, 4, 53, 63, 0, 0, 0, 63, 0, 0, 128, 63, 0, 0, 0, 0, 31, 0, 0, 2, 0, 0, 0, 128, 0, 0, 3, 176, 31, 0, 0, 2,
            0, 0, 0, 144, 0, 8, 15, 160, 1, 0, 0, 2, 0, 0, 15, 128, 0, 0, 228, 160, 4, 0, 0, 4, 1, 0, 3, 128, 0, 0, 228, 128,
            2, 0, 0, 160, 0, 0, 228, 176, 4, 0, 0, 4, 2, 0, 3, 128, 0, 0, 228, 128, 2, 0, 0, 161, 0, 0, 228, 176, 4, 0, 0, 4,
            3, 0, 1, 128, 0, 0, 170, 128, 2, 0, 0, 160, 0, 0, 0, 176, 4, 0, 0, 4, 3, 0, 2, 128, 0, 0, 255, 128, 2, 0, 0, 160,
            0, 0, 85, 176, 4, 0, 0, 4, 4, 0, 1, 128, 0, 0, 170, 128, 2, 0, 0, 161, 0, 0, 0, 176, 4, 0, 0, 4, 4, 0, 2, 128,
            0, 0, 255, 128, 2, 0, 0, 161, 0, 0, 85, 176, 5, 0, 0, 3, 5, 0, 1, 128, 0, 0, 170, 128, 2, 0, 0, 160, 5, 0, 0, 3,
            5, 0, 2, 128, 0, 0, 255, 128, 2, 0, 0, 160, 4, 0, 0, 4, 0, 0, 12, 128, 0, 0, 27, 128, 2, 0, 0, 160, 5, 0, 27, 128,
            4, 0, 0, 4, 6, 0, 3, 128, 0, 0, 27, 128, 3, 0, 0, 160, 0, 0, 228, 176, 4, 0, 0, 4, 7, 0, 3, 128, 0, 0, 27, 128,
            3, 0, 0, 161, 0, 0, 228, 176, 4, 0, 0, 4, 0, 0, 12, 128, 0, 0, 27, 128, 2, 0, 0, 160, 5, 0, 27, 129, 4, 0, 0, 4,
            8, 0, 3, 128, 0, 0, 27, 128, 3, 0, 0, 160, 0, 0, 228, 176, 4, 0, 0, 4, 9, 0, 3, 128, 0, 0, 27, 128, 3, 0, 0, 161,
            0, 0, 228, 176, 5, 0, 0, 3, 0, 0, 3, 128, 0, 0, 228, 128, 2, 0, 0, 160, 4, 0, 0, 4, 10, 0, 3, 128, 0, 0, 228, 128,
            3, 0, 85, 160, 0, 0, 228, 176, 4, 0, 0, 4, 0, 0, 3, 128, 0, 0, 228, 128, 3, 0, 85, 161, 0, 0, 228, 176, 66, 0, 0, 3,
            1, 0, 15, 128, 1, 0, 228, 128, 0, 8, 228, 160, 66, 0, 0, 3, 2, 0, 15, 128, 2, 0, 228, 128, 0, 8, 228, 160, 66, 0, 0, 3,
            3, 0, 15, 128, 3, 0, 228, 128, 0, 8, 228, 160, 66, 0, 0, 3, 4, 0, 15, 128, 4, 0, 228, 128, 0, 8, 228, 160, 66, 0, 0, 3,
            7, 0, 15, 128, 7, 0, 228, 128, 0, 8, 228, 160, 66, 0, 0, 3, 6, 0, 15, 128, 6, 0, 228, 128, 0, 8, 228, 160, 66, 0, 0, 3,
            9, 0, 15, 128, 9, 0, 228, 128, 0, 8, 228, 160, 66, 0, 0, 3, 8, 0, 15, 128, 8, 0, 228, 128, 0, 8, 228, 160, 66, 0, 0, 3,
            0, 0, 15, 128, 0, 0, 228, 128, 0, 8, 228, 160, 66, 0, 0, 3, 10, 0, 15, 128, 10, 0, 228, 128, 0, 8, 228, 160, 11, 0, 0, 3,
            0, 0, 1, 128, 1, 0, 255, 128, 2, 0, 255, 128, 11, 0, 0, 3, 1, 0, 1, 128, 0, 0, 0, 128, 3, 0, 255, 128, 11, 0, 0, 3,
            0, 0, 1, 128, 1, 0, 0, 128, 4, 0, 255, 128, 11, 0, 0, 3, 1, 0, 1, 128, 0, 0, 0, 128, 6, 0, 255, 128, 11, 0, 0, 3,
            0, 0, 1, 128, 1, 0, 0, 128, 7, 0, 255, 128, 11, 0, 0, 3, 1, 0, 1, 128, 0, 0, 0, 128, 8, 0, 255, 128, 11, 0, 0, 3,
            0, 0, 1, 128, 1, 0, 0, 128, 9, 0, 255, 128, 11, 0, 0, 3, 1, 0, 1, 128, 0, 0, 0, 128, 10, 0, 255, 128, 11, 0, 0, 3,
            2, 0, 1, 128, 1, 0, 0, 128, 0, 0, 255, 128, 4, 0, 0, 4, 0, 0, 3, 128, 5, 0, 228, 128, 3, 0, 85, 160, 0, 0, 228, 176,
            4, 0, 0, 4, 1, 0, 3, 128, 5, 0, 228, 128, 3, 0, 85, 161, 0, 0, 228, 176, 66, 0, 0, 3, 1, 0, 15, 128, 1, 0, 228, 128,
            0, 8, 228, 160, 66, 0, 0, 3, 0, 0, 15, 128, 0, 0, 228, 128, 0, 8, 228, 160, 66, 0, 0, 3, 3, 0, 15, 128, 0, 0, 228, 176,
            0, 8, 228, 160, 11, 0, 0, 3, 1, 0, 1, 128, 2, 0, 0, 128, 0, 0, 255, 128, 11, 0, 0, 3, 0, 0, 1, 128, 1, 0, 0, 128,
            1, 0, 255, 128, 5, 0, 0, 3, 0, 0, 15, 128, 0, 0, 0, 128, 1, 0, 228, 160, 2, 0, 0, 3, 1, 0, 1, 128, 3, 0, 255, 129,
            3, 0, 170, 160, 4, 0, 0, 4, 0, 0, 15, 128, 0, 0, 228, 128, 1, 0, 0, 128, 3, 0, 228, 128, 1, 0, 0, 2, 0, 8, 15, 128,
            0, 0, 228, 128, 255, 255, 0, 0,
        };

        /// <summary>
        /// Loaded once per process and frozen, so every Outline instance shares one PixelShader.
        /// </summary>
        private static readonly Media.Effects.PixelShader Shader = LoadShader();

        public Outline(Media.Color rim, double radius)
        {
            PixelShader = Shader;

            // WPF writes the texture-coordinate derivatives into constant register 0, which lets
            // the shader turn a pixel radius into texture offsets.
            DdxUvDdyUvRegisterIndex = 0;

            // Room for the rim plus a one-pixel margin on every side.
            PaddingLeft = PaddingTop = PaddingRight = PaddingBottom = radius + 1;

            // SetValue does not raise the constant callback when the value equals the default
            // (Black, 1.0), so each register is pushed explicitly below.
            SetValue(RimColorProperty, rim);
            SetValue(RadiusProperty, radius);

            // Pushes all three registers so the shader starts with current values even where
            // SetValue raised no change.
            UpdateShaderValue(InputProperty);
            UpdateShaderValue(RimColorProperty);
            UpdateShaderValue(RadiusProperty);
        }

        public Media.Color RimColor => (Media.Color)GetValue(RimColorProperty);

        public double Radius => (double)GetValue(RadiusProperty);

        /// <summary>
        /// SetStreamSource reads the compiled shader bytes from memory, and freezing lets the
        /// static instance be shared across effects.
        /// </summary>
        private static Media.Effects.PixelShader LoadShader()
        {
            var shader = new Media.Effects.PixelShader();
            shader.SetStreamSource(new MemoryStream(Bytecode));
            shader.Freeze();
            return shader;
        }
    }
}
