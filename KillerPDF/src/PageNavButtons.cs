using System;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace KillerPDF;

/// Previous/next page buttons showing chevron glyphs from the IconFont.
/// The glyph's ink is centered within its layout box. Stateless: all members
/// are static/internal.
internal static class PageNavButtons
{
    private const int ChevronLeft = 0xE76B;
    private const int ChevronRight = 0xE76C;
    private const double GlyphSize = 16.0;

    internal static Button Previous(Action onClick) =>
        Make("Str_Kb_PrevPage", ChevronLeft, onClick);

    internal static Button Next(Action onClick) =>
        Make("Str_Kb_NextPage", ChevronRight, onClick);

    private static Button Make(string labelKey, int glyph, Action onClick)
    {
        // With no application or no matching string resource, the raw key becomes the tooltip and
        // accessible name.
        var label = Application.Current?.TryFindResource(labelKey) as string ?? labelKey;
        var button = new PageNavButton
        {
            Content = MakeChevron(glyph),
            ToolTip = label,
            Width = 32,
            Height = 24,
            Padding = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            FocusVisualStyle = null,
        };
        // A control with icon-only content has no accessible name unless one is
        // declared. Give the name AND the resource key as AutomationId.
        AutomationProperties.SetName(button, label);
        AutomationProperties.SetAutomationId(button, labelKey);
        // onClick is invoked on every click, so a null delegate fails only when the button is
        // clicked.
        button.Click += (_, _) => onClick();
        return button;
    }

    private sealed class PageNavButton : Button
    {
        internal PageNavButton()
        {
            SetResourceReference(StyleProperty, "OutlineButton");
            // These are local values, so they take precedence over any Background or BorderBrush
            // setters in "OutlineButton".
            SetResourceReference(BackgroundProperty, "ChipFaceBrush");
            SetResourceReference(BorderBrushProperty, "ChipEdgeBrush");
            ApplyForeground();
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            // Only these three states affect the foreground, so other property changes skip the
            // recompute.
            if (e.Property == IsMouseOverProperty || e.Property == IsPressedProperty || e.Property == IsEnabledProperty)
            {
                ApplyForeground();
            }
        }

        // Hover / pressed color while enabled, the regular text color otherwise.
        private void ApplyForeground()
        {
            // A resource reference rather than a resolved brush, so theme swaps still apply. Hover
            // and press colors are used only while enabled.
            SetResourceReference(ForegroundProperty,
                IsEnabled && (IsMouseOver || IsPressed) ? "OutlineHoverTextBrush" : "TextBrush");
        }
    }

    private static TextBlock MakeChevron(int codePoint)
    {
        var text = char.ConvertFromUtf32(codePoint);
        var glyph = new TextBlock
        {
            Text = text,
            FontSize = GlyphSize,
            Width = GlyphSize,
            Height = GlyphSize,
            LineHeight = GlyphSize,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            TextAlignment = TextAlignment.Center,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
        };
        glyph.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        // Shift the glyph so its ink center sits on the center of the text box.
        try
        {
            var ftText = new FormattedText(text, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(UiKit.IconFont, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
                GlyphSize, Brushes.Black, 1.0);
            var bounds = ftText.BuildGeometry(new Point(0, 0)).Bounds;
            // Empty bounds, as with a glyph that has no ink, leave the glyph untransformed.
            if (!bounds.IsEmpty)
            {
                // Shift equals layout center minus ink center. For example, with a 16-wide box and
                // ink spanning 2 to 12, x moves by 8 - 7 = +1. The shift is computed once, so it
                // is not refreshed if the "IconFont" resource changes later.
                glyph.RenderTransform = new TranslateTransform(
                    ftText.WidthIncludingTrailingWhitespace / 2.0 - (bounds.Left + bounds.Right) / 2.0,
                    ftText.Height / 2.0 - (bounds.Top + bounds.Bottom) / 2.0);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // Measurement is best-effort: a degenerate formatting state falls back to
            // the default text rendering rather than failing the control's construction.
        }
        return glyph;
    }
}
