using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using KillerPDF.Controls;

namespace KillerPDF;

/// <summary>
/// Picks one opaque colour: the app's shared palette, or any colour typed as #RRGGBB.
/// <see cref="SelectedColor"/> keeps the initial colour unless OK closes the dialog.
/// </summary>
internal sealed class ColorPickerDialog : Window
{
    /// <summary>The palette the tool options use, so its colours keep their names.</summary>
    private static readonly Color[] Palette =
    [
        Color.FromRgb(0xE0, 0x3C, 0x3C), Color.FromRgb(0xE8, 0x7A, 0x1E), Color.FromRgb(0xF2, 0xC0, 0x1E),
        Color.FromRgb(0x2E, 0xA5, 0x4C), Color.FromRgb(0x2E, 0x86, 0xDE), Color.FromRgb(0x8E, 0x5B, 0xD6),
        Color.FromRgb(0xE0, 0x4A, 0x9A), Color.FromRgb(0x00, 0x00, 0x00), Color.FromRgb(0xFF, 0xFF, 0xFF),
    ];

    private readonly TextBox _hex = UiKit.Field(110);
    private readonly Border _preview = new() { Width = 48, Height = 24, BorderThickness = new Thickness(1), Margin = new Thickness(10, 0, 0, 0) };
    private readonly Button _ok;
    private Color _pending;

    internal Color SelectedColor { get; private set; }

    internal ColorPickerDialog(Window owner, Color initial)
    {
        // SelectedColor starts as the initial colour, so Cancel or closing the window leaves it
        // unchanged. _pending follows the hex box.
        SelectedColor = _pending = initial;
        Title = "KillerPDF - " + L("Str_ColorPicker_Title");
        Width = 340;
        SizeToContent = SizeToContent.Height;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner);

        var body = new StackPanel { Margin = new Thickness(20, 6, 20, 16) };
        var swatches = new WrapPanel();
        foreach (Color color in Palette)
        {
            string name = L(ToolOptionsControls.ColorNameKey(color)!);
            FrameworkElement swatch = ToolOptionsControls.Swatch(color, color == initial, name, () => Choose(color));
            swatch.Margin = new Thickness(0, 0, 6, 6);
            swatches.Children.Add(swatch);
        }
        body.Children.Add(swatches);
        body.Children.Add(UiKit.GroupLabel(L("Str_ColorPicker_Hex")));
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        _preview.SetResourceReference(Border.BorderBrushProperty, "CardBorderBrush");
        row.Children.Add(_hex);
        row.Children.Add(_preview);
        body.Children.Add(row);

        Button cancel = UiKit.Make(L("Str_Btn_Cancel"));
        cancel.IsCancel = true;
        cancel.Click += (_, _) => DialogResult = false;
        _ok = UiKit.Make(L("Str_Btn_OK"), primary: true);
        _ok.IsDefault = true;
        _ok.Click += (_, _) => { SelectedColor = _pending; DialogResult = true; };
        StackPanel buttons = UiKit.ButtonRow(cancel, _ok);
        buttons.Margin = new Thickness(0, 16, 0, 0);
        body.Children.Add(buttons);

        _hex.TextChanged += (_, _) => Typed();
        // Setting the text raises TextChanged, and Typed then sets _pending, the preview and OK.
        // So this must come after the TextChanged hook and after _ok exists.
        Choose(initial);
        Content = DialogFrame.Frame(this, owner, Title, Close, body);
        Loaded += (_, _) => _hex.Focus();
    }

    private void Choose(Color color) => _hex.Text = $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>Six hex digits, with or without the #, make a colour; anything else disables OK.</summary>
    private void Typed()
    {
        string text = _hex.Text.Trim().TrimStart('#');
        // The length check is needed because HexNumber also parses shorter input, such as "F00".
        // Six digits fit in an int, up to 0xFFFFFF.
        _ok.IsEnabled = text.Length == 6 && int.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _);
        if (!_ok.IsEnabled) return;
        int rgb = int.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        // Each cast keeps the low byte: "2E86DE" gives 0x2E86DE, so R = 0x2E, G = 0x86 and B =
        // 0xDE. FromRgb gives alpha 255, so the colour is always opaque.
        _pending = Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        _preview.Background = new SolidColorBrush(_pending);
    }

    /// <summary>
    /// A key with no string resource shows as the key itself.
    /// </summary>
    private static string L(string key) => Application.Current?.TryFindResource(key) as string ?? key;
}
