/*
 * Edits a redaction mark's fill colour and overlay text, starting from the values passed to the
 * constructor, and reports Fill, OverlayText and ApplyToExisting. The code combo and the overlay
 * field mirror each other: picking a code writes it into the field, and typing selects the
 * matching entry or falls back to the no-code entry at index 0. Every text change runs
 * UpdatePreview, which asks PdfContentRedaction.SupportsOverlayText whether the text can be
 * rendered, disables OK and shows a warning when it cannot, and repaints the preview. Fill changes
 * as soon as a colour is picked, so callers should read it only after a true DialogResult.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace KillerPDF;

/// <summary>
/// What a redaction mark will look like once applied: its fill colour and the
/// overlay text shown in the box. The overlay text is checked against what the
/// content builder can actually render.
/// </summary>
internal sealed class RedactionPropertiesDialog : Window
{
    /// <summary>FOIA exemption codes, 5 U.S.C. 552(b).</summary>
    private static readonly string[] FoiaCodes =
    {
        "(b)(1)", "(b)(2)", "(b)(3)", "(b)(4)", "(b)(5)", "(b)(6)",
        "(b)(7)(A)", "(b)(7)(B)", "(b)(7)(C)", "(b)(7)(D)", "(b)(7)(E)", "(b)(7)(F)",
        "(b)(8)", "(b)(9)",
    };

    /// <summary>Privacy Act exemption codes, 5 U.S.C. 552a.</summary>
    private static readonly string[] PrivacyActCodes =
    {
        "(d)(5)", "(j)(1)", "(j)(2)", "(k)(1)", "(k)(2)", "(k)(3)", "(k)(4)", "(k)(5)", "(k)(6)",
        "(k)(7)",
    };

    /// <summary>
    /// The combo shows each item through ToString, so Label is the visible text; Code is null only
    /// for the no-code entry.
    /// </summary>
    private sealed record CodeChoice(string Label, string? Code)
    {
        public override string ToString() => Label;
    }

    /// <summary>The mark fill, PDF-style.</summary>
    internal Color Fill { get; private set; }

    /// <summary>Overlay text for the box. Null when the field was left empty.</summary>
    internal string? OverlayText { get; private set; }

    /// <summary>True when the user chose to push the new defaults onto existing marks.</summary>
    internal bool ApplyToExisting { get; private set; }

    private readonly Border _swatch;
    private readonly TextBox _overlay;
    private readonly TextBlock _problem;
    private readonly Border _preview;
    private readonly TextBlock _previewText;
    /// <summary>
    /// Stays null when existingMarks is zero or less, and in that case ApplyToExisting stays false.
    /// </summary>
    private readonly CheckBox? _applyExisting;
    private readonly Button _ok;

    // The code combo and the field stay in sync, in both directions. The guard
    // breaks the feedback loop between them.
    private readonly ComboBox _code;
    /// <summary>
    /// Set to true only around writes made by code; the change events fire synchronously inside
    /// those writes and test this flag.
    /// </summary>
    private bool _syncing;

    internal RedactionPropertiesDialog(Window owner, Color fill, string? overlayText, int existingMarks)
    {
        // Set first because the colour picker and the initial UpdatePreview call both read Fill.
        Fill = fill;

        Title = "KillerPDF - " + L("Str_RedactProps_Title");
        Width = 340;
        SizeToContent = SizeToContent.Height;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner, topMost: false, popupSurface: true);

        var body = new StackPanel { Margin = new Thickness(20, 6, 20, 16) };

        body.Children.Add(UiKit.GroupLabel(L("Str_RedactProps_Fill")));
        _swatch = new Border
        {
            Width = 44, Height = 22,
            CornerRadius = UiKit.RadControl,
            BorderBrush = UiKit.Brush("CardBorderBrush"),
            BorderThickness = new Thickness(1),
            Background = new SolidColorBrush(fill),
            SnapsToDevicePixels = true,
        };
        // Bare Button: the custom template keeps the swatch flat.
        var fillButton = new Button
        {
            Content = _swatch,
            Cursor = System.Windows.Input.Cursors.Hand,
            Focusable = false,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            Margin = new Thickness(0, 3, 0, 12),
            Template = new ControlTemplate(typeof(Button)) { VisualTree = new FrameworkElementFactory(typeof(ContentPresenter)) },
        };
        System.Windows.Automation.AutomationProperties.SetName(fillButton, L("Str_RedactProps_Fill"));
        fillButton.Click += (_, _) =>
        {
            var picker = new ColorPickerDialog(this, Fill);
            picker.ShowDialog();
            // The picker's SelectedColor is taken whatever way the picker was closed.
            Fill = picker.SelectedColor;
            _swatch.Background = new SolidColorBrush(Fill);
            UpdatePreview();
        };
        body.Children.Add(fillButton);

        body.Children.Add(UiKit.GroupLabel(L("Str_RedactProps_Code")));
        _code = new ComboBox { Margin = new Thickness(0, 3, 0, 12) };
        if (owner.TryFindResource("DarkComboBox") is Style comboStyle) _code.Style = comboStyle;
        // Index 0 is the no-code entry and is also the fallback that SelectCode uses when nothing
        // matches.
        _code.Items.Add(new CodeChoice(L("Str_RedactProps_NoCode"), null));
        foreach (var code in FoiaCodes) _code.Items.Add(new CodeChoice("FOIA " + code, code));
        foreach (var code in PrivacyActCodes) _code.Items.Add(new CodeChoice("Privacy Act " + code, code));
        // The index is set before the handler is attached, because the handler writes to _overlay,
        // which does not exist yet.
        _code.SelectedIndex = 0;
        _code.SelectionChanged += (_, _) =>
        {
            // Choosing the no-code entry leaves the field text unchanged.
            if (_syncing || _code.SelectedItem is not CodeChoice { Code: { } code }) return;
            _syncing = true;
            // Writing Text raises TextChanged at once; with the guard set, that handler skips
            // SelectCode but still refreshes the preview.
            _overlay.Text = code;
            _syncing = false;
            UpdatePreview();
        };
        body.Children.Add(_code);

        body.Children.Add(UiKit.GroupLabel(L("Str_RedactProps_Overlay")));
        _overlay = UiKit.Field();
        _overlay.Margin = new Thickness(0, 3, 0, 4);
        _overlay.Text = overlayText ?? "";
        _overlay.TextChanged += (_, _) =>
        {
            // Typing "(b)(6)" selects "FOIA (b)(6)", while typing "(b)(6) x" falls back to the
            // no-code entry.
            if (!_syncing) SelectCode();
            UpdatePreview();
        };
        body.Children.Add(_overlay);

        _problem = new TextBlock
        {
            Text = L("Str_RedactProps_Unsupported"),
            Foreground = UiKit.Brush("MutedTextBrush"),
            FontFamily = UiKit.UiFont, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Visibility = Visibility.Collapsed,
            Margin = new Thickness(0, 0, 0, 4),
        };
        body.Children.Add(_problem);

        body.Children.Add(new FrameworkElement { Height = 8 });
        body.Children.Add(UiKit.GroupLabel(L("Str_RedactProps_Preview")));
        _previewText = new TextBlock
        {
            FontFamily = new FontFamily("Arial"), FontSize = 12,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        _preview = new Border
        {
            Height = 30, Margin = new Thickness(0, 3, 0, 12),
            BorderBrush = UiKit.Brush("CardBorderBrush"), BorderThickness = new Thickness(1),
            Child = _previewText,
        };
        body.Children.Add(_preview);

        if (existingMarks > 0)
        {
            // existingMarks is inserted into the localized text, which shows how many marks the
            // change would affect.
            _applyExisting = UiKit.CheckBox(string.Format(L("Str_RedactProps_ApplyExisting"), existingMarks));
            _applyExisting.IsChecked = true;
            _applyExisting.Margin = new Thickness(0, 0, 0, 10);
            body.Children.Add(_applyExisting);
        }

        body.Children.Add(new TextBlock
        {
            Text = L("Str_RedactProps_Hint"),
            Foreground = UiKit.Brush("MutedTextBrush"),
            FontFamily = UiKit.UiFont, FontSize = 11, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 12),
        });

        var cancel = UiKit.Make(L("Str_Btn_Cancel"), accent: false);
        cancel.IsCancel = true;
        cancel.Click += (_, _) => { DialogResult = false; Close(); };

        _ok = UiKit.Make(L(UiStrings.Key.OK), accent: true);
        _ok.IsDefault = true;
        _ok.Click += (_, _) => Commit();

        body.Children.Add(UiKit.ButtonRow(cancel, _ok));

        Content = DialogFrame.Frame(this, owner, Title, () => { DialogResult = false; Close(); }, body);

        // An initial overlayText that equals a code pre-selects that code.
        SelectCode();
        UpdatePreview();
        // Focus waits for Loaded because an element must be in a shown visual tree before it can
        // take keyboard focus.
        Loaded += (_, _) => _overlay.Focus();
    }

    /// <summary>Select the combo entry matching the field, without feeding back into it.</summary>
    private void SelectCode()
    {
        var text = _overlay.Text.Trim();
        var match = 0;
        // The loop starts at 1 to skip the no-code entry and compares the trimmed text exactly and
        // case-sensitively with each code.
        for (var i = 1; i < _code.Items.Count; i++)
            if (_code.Items[i] is CodeChoice { Code: { } code } && code == text) { match = i; break; }
        // Without the guard, SelectionChanged would write the code back into the field, for
        // example turning " (b)(1)" into "(b)(1)" while the user is typing.
        _syncing = true;
        _code.SelectedIndex = match;
        _syncing = false;
    }

    private void UpdatePreview()
    {
        var text = _overlay.Text.Trim();
        // An empty field is always accepted, because it means the mark has no overlay.
        var fits = text.Length == 0 || KillerPdf.Engine.Documents.PdfContentRedaction.SupportsOverlayText(text);
        _problem.Visibility = fits ? Visibility.Collapsed : Visibility.Visible;
        _ok.IsEnabled = fits;  // never let the user commit something that cannot render

        _preview.Background = new SolidColorBrush(Fill);
        // Perceptual luminance, so the preview text stays legible on a dark fill.
        var lum = (0.2126 * Fill.R + 0.7152 * Fill.G + 0.0722 * Fill.B) / 255.0;
        _previewText.Foreground = lum < 0.5 ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Black;
        _previewText.Text = text;
    }

    private void Commit()
    {
        // The trimmed text is what gets checked and stored, so OverlayText never has leading or
        // trailing spaces.
        var text = _overlay.Text.Trim();
        // Unsupported text: stay in the dialog rather than commit it.
        if (text.Length > 0 && !KillerPdf.Engine.Documents.PdfContentRedaction.SupportsOverlayText(text))
        {
            return;
        }
        // An empty field becomes null, which matches the documented meaning of OverlayText.
        OverlayText = text.Length == 0 ? null : text;
        // A missing checkbox gives false.
        ApplyToExisting = _applyExisting?.IsChecked == true;
        DialogResult = true;
        Close();
    }

    private static string L(string key) =>
        Application.Current?.TryFindResource(key) as string ?? key;
}
