using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TorriTor.Controls;

/// <summary>
/// Builds card menus: a themed context menu whose rows are free content (<see cref="Slot"/>),
/// among them grids of command tiles (<see cref="TileGroups"/>).
/// </summary>
internal static class CardBuilder
{
    internal static ContextMenu Menu(double width) => new() { Width = width, Padding = new Thickness(6) };

    /// <summary>A row that only shows its content: no highlight, and clicks reach the content.</summary>
    internal static MenuItem Slot(UIElement content, Thickness margin)
    {
        var slot = new MenuItem { Header = content, Margin = margin, StaysOpenOnClick = true, Focusable = false };
        slot.SetResourceReference(FrameworkElement.StyleProperty, "PanelMenuItem");
        return slot;
    }

    /// <summary>
    /// The tiles of each group in rows of <paramref name="columns"/>, groups one under another.
    /// A tile shows its glyph and caption (or <see cref="CardTile.Shown"/>), names its keys in the
    /// tooltip, and runs its action on a click, closing the menu unless it keeps it open.
    /// </summary>
    internal static Border TileGroups(ContextMenu menu, string name, IReadOnlyList<IReadOnlyList<CardTile>> groups, int columns)
    {
        var stack = new StackPanel();
        foreach (IReadOnlyList<CardTile> group in groups)
        {
            var grid = new UniformGrid { Columns = Math.Max(1, columns), Margin = new Thickness(0, stack.Children.Count > 0 ? 6 : 0, 0, 0) };
            foreach (CardTile tile in group) grid.Children.Add(Tile(menu, tile));
            stack.Children.Add(grid);
        }
        var card = new Border { Child = stack, Padding = new Thickness(4) };
        AutomationProperties.SetName(card, name);
        return card;
    }

    private static Button Tile(ContextMenu menu, CardTile tile)
    {
        var glyph = new TextBlock { Text = tile.Glyph, FontSize = 18, HorizontalAlignment = HorizontalAlignment.Center };
        glyph.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        if (tile.Mirror)
        {
            glyph.RenderTransformOrigin = new Point(0.5, 0.5);
            glyph.RenderTransform = new ScaleTransform(-1, 1);
        }
        var caption = new TextBlock
        {
            Text = tile.Shown ?? tile.Caption, FontSize = 11, Margin = new Thickness(0, 4, 0, 0),
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center,
        };
        var button = new Button
        {
            Content = new StackPanel { Children = { glyph, caption } },
            ToolTip = string.IsNullOrEmpty(tile.Keys) ? tile.Caption : $"{tile.Caption} ({tile.Keys})",
            IsEnabled = tile.Enabled, Margin = new Thickness(2), MinHeight = 64,
        };
        button.SetResourceReference(FrameworkElement.StyleProperty, "CardQuickButton");
        AutomationProperties.SetName(button, tile.Caption);
        if (tile.Hint is not null) AutomationProperties.SetHelpText(button, tile.Hint);
        button.Click += (_, _) =>
        {
            if (!tile.KeepsOpen) menu.IsOpen = false;
            tile.Run();
        };
        return button;
    }
}
