/*
 * Builds a wrapping row of color buttons: a transparent "no color" cell with hex "", one cell per
 * palette color keyed by its "#RRGGBB" string, and a trailing picker button. Show clears and
 * rebuilds everything and marks the cell that matches the current value through its Tag. Clicking
 * a cell moves that mark to it and raises ColorChosen with its hex. The picker button only raises
 * PickRequested.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace TorriTor.Controls;

/// The flyout's color-chooser body: a "No color" cell first, then one cell per palette
/// color, and a trailing button that asks for the system picker.
public sealed class SwatchRow : WrapPanel
{
    /// <summary>
    /// Read only while Show builds the row, so a change takes effect at the next Show.
    /// </summary>
    public string NoneName { get; set; } = "No color";
    public string PickerName { get; set; } = "More colors";
    public event Action<string>? ColorChosen;
    public event Action? PickRequested;

    public SwatchRow()
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
    }

    /// <summary>
    /// Tracks only the swatch cells, not the picker button. It is cleared together with Children,
    /// so a click clears marks on the current cells only.
    /// </summary>
    private readonly List<Button> _swatches = new();

    /// Rebuilds the row, marking the cell whose hex matches <paramref name="current"/>
    /// (an empty string marks "No color").
    public void Show(IEnumerable<Color> colors, string? current)
    {
        Children.Clear();
        _swatches.Clear();
        // A null current marks no cell, and "" marks this one. For example, current "#FF8000"
        // leaves it unmarked.
        Children.Add(Swatch("", Brushes.Transparent, NoneName, current?.Length == 0));
        foreach (var c in colors)
        {
            var hex = Hex(c);
            // The comparison ignores case, so a current value of "#ff8000" still marks the cell
            // built for Hex output "#FF8000".
            Children.Add(Swatch(hex, new SolidColorBrush(c), hex,
                current != null && string.Equals(current, hex, StringComparison.OrdinalIgnoreCase)));
        }
        var more = new Button
        {
            Content = new TextBlock { Text = '\uE790'.ToString(), FontFamily = new FontFamily("Segoe MDL2 Assets"),
                FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center },
            Width = 24, Height = 24, Padding = new Thickness(0),
            Margin = new Thickness(1, 0, 0, 0),
            HorizontalContentAlignment = HorizontalAlignment.Center,
            ToolTip = PickerName
        };
        more.SetResourceReference(StyleProperty, "MenuRowButton");
        AutomationProperties.SetName(more, PickerName);
        more.Click += (_, _) => PickRequested?.Invoke();
        Children.Add(more);
    }

    /// <summary>
    /// Alpha is dropped, so a color with A=128, R=255, G=128, B=0 gives "#FF8000".
    /// </summary>
    public static string Hex(Color c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    private Button Swatch(string hex, Brush fill, string name, bool on)
    {
        var b = new Button
        {
            Background = fill,
            ToolTip = name,
            Tag = on ? "on" : null
        };
        b.SetResourceReference(StyleProperty, "CardSwatch");
        // The "no color" cell is transparent, so it gets a DimTextBrush border to stay visible.
        if (hex.Length == 0)
            b.SetResourceReference(Control.BorderBrushProperty, "DimTextBrush");
        AutomationProperties.SetName(b, name);
        b.Click += (_, _) =>
        {
            // Moves the mark without rebuilding the row, then reports the clicked cell's hex.
            foreach (var s in _swatches) s.Tag = null;
            b.Tag = "on";
            ColorChosen?.Invoke(hex);
        };
        _swatches.Add(b);
        return b;
    }
}
