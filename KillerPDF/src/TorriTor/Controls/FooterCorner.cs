using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;

namespace TorriTor.Controls;

/// Bottom-right footer cluster: the version text and the copyright line side by side,
/// over a pair of hairline bevel borders.
/// <para>
/// Built in code. The texts take the theme's <c>TextFooter</c> brush by resource
/// reference, so a theme swap restyles them without a handler.
/// </para>
public sealed class FooterCorner : Grid
{
    public TextBlock VersionText { get; }
    public TextBlock Copyright { get; }
    /// <summary>
    /// Raised from VersionText's MouseLeftButtonDown with the same sender and event args, so a
    /// handler that sets Handled marks the routed event itself as handled.
    /// </summary>
    public event MouseButtonEventHandler? VersionClick;

    public const double VersionGap = 12;
    public const double CornerGap = 25;

    public FooterCorner()
    {
        HorizontalAlignment = HorizontalAlignment.Right;
        SetResourceReference(MarginProperty, "FooterCellMargin");

        // Hairline bevel pair, drawn above the content.
        var bevelDark = new Border
        {
            IsHitTestVisible = false
        };
        bevelDark.SetResourceReference(Border.BorderBrushProperty, "FooterBevelDarkBrush");
        bevelDark.SetResourceReference(Border.BorderThicknessProperty, "FooterCellLightThickness");
        // Z-index 2 puts each bevel above the text panel, which keeps the default 0. With
        // IsHitTestVisible false on both, presses still reach the version text and the link.
        Panel.SetZIndex(bevelDark, 2);
        var bevelLight = new Border
        {
            IsHitTestVisible = false
        };
        bevelLight.SetResourceReference(Border.BorderBrushProperty, "FooterBevelLightBrush");
        bevelLight.SetResourceReference(Border.BorderThicknessProperty, "FooterCellDarkThickness");
        Panel.SetZIndex(bevelLight, 2);
        Children.Add(bevelDark);
        Children.Add(bevelLight);

        var text = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        text.SetResourceReference(MarginProperty, "FooterCornerPadding");

        // A 1×14 rule placed ahead of the version text. Its visibility comes from a resource, so a
        // theme can hide it.
        var divider = new Border
        {
            Width = 1,
            Height = 14,
            Margin = new Thickness(5, 0, 8, 0),
            IsHitTestVisible = false
        };
        divider.SetResourceReference(Border.BackgroundProperty, "CardBorderBrush");
        divider.SetResourceReference(VisibilityProperty, "FooterVersionDividerVisibility");
        text.Children.Add(divider);

        VersionText = Text(VersionGap);
        VersionText.Cursor = Cursors.Hand;
        VersionText.SetResourceReference(ToolTipProperty, "Str_TT_About");
        VersionText.MouseLeftButtonDown += (s, e) => VersionClick?.Invoke(s, e);
        text.Children.Add(VersionText);

        Copyright = Text(CornerGap);
        var copyright = new Run("© 2026 ");
        // The Run and the Hyperlink each take TextFooter by reference, so the link text is drawn
        // in the footer brush as well.
        copyright.SetResourceReference(TextElement.ForegroundProperty, "TextFooter");
        var author = new Hyperlink(new Run("Jordan Sample"))
        {
            NavigateUri = new Uri("https://author.example"),
            TextDecorations = null
        };
        author.SetResourceReference(TextElement.ForegroundProperty, "TextFooter");
        author.RequestNavigate += Open;
        Copyright.Inlines.Add(copyright);
        Copyright.Inlines.Add(author);
        text.Children.Add(Copyright);

        Children.Add(text);
    }

    /// <summary>
    /// Gives both footer texts one look. An opacity of 0.75 dims whatever brush TextFooter resolves
    /// to, and the gap sets only the right margin.
    /// </summary>
    private static TextBlock Text(double gap)
    {
        var text = new TextBlock
        {
            Opacity = 0.75,
            FontSize = 16,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, gap, 0)
        };
        TextOptions.SetTextFormattingMode(text, TextFormattingMode.Ideal);
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextFooter");
        text.SetResourceReference(TextBlock.FontFamilyProperty, "BrandSansFont");
        return text;
    }

    /// <summary>
    /// Hands the absolute URI to the shell. A Win32Exception or InvalidOperationException from the
    /// launch is swallowed, so a failed open does nothing. Handled is set in every case.
    /// </summary>
    private static void Open(object sender, RequestNavigateEventArgs e)
    {
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        e.Handled = true;
    }
}
