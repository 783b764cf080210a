using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using KillerPDF.Controls;
using KillerPDF.Services;
using KillerPdf.Engine.Documents;

namespace KillerPDF;

/// <summary>
/// A watermark (text or a picture) and page numbers for the pages of a document, each section
/// with the pages it covers. Every change goes to <c>preview</c> as a spec of its own, so the
/// pages show the stamps before they are applied; a number that does not read keeps the last one
/// that did.
/// </summary>
internal sealed class StampDialog : Window
{
    /// <summary>
    /// The combo lists these in this order and its SelectedIndex indexes this array, so reordering
    /// changes what a stored index means. The first entry is the fallback position.
    /// </summary>
    private static readonly (PdfPageFurnitureEdge Edge, PdfPageFurnitureAlignment Alignment, string Key)[] Positions =
    [
        (PdfPageFurnitureEdge.Bottom, PdfPageFurnitureAlignment.Right, "Str_Pos_BottomRight"),
        (PdfPageFurnitureEdge.Bottom, PdfPageFurnitureAlignment.Center, "Str_Pos_BottomCenter"),
        (PdfPageFurnitureEdge.Bottom, PdfPageFurnitureAlignment.Left, "Str_Pos_BottomLeft"),
        (PdfPageFurnitureEdge.Top, PdfPageFurnitureAlignment.Right, "Str_Pos_TopRight"),
        (PdfPageFurnitureEdge.Top, PdfPageFurnitureAlignment.Center, "Str_Pos_TopCenter"),
        (PdfPageFurnitureEdge.Top, PdfPageFurnitureAlignment.Left, "Str_Pos_TopLeft"),
    ];

    private readonly Action<StampSpec> _preview;
    /// <summary>
    /// Keyed by the label key, or by an explicit name where two fields share a label (font size,
    /// range). A second field under the same name replaces the first.
    /// </summary>
    private readonly Dictionary<string, TextBox> _fields = [];
    private readonly CheckBox _watermark = UiKit.CheckBox(L("Str_Stamp_SecWatermark"));
    private readonly CheckBox _numbers = UiKit.CheckBox(L("Str_Stamp_SecNumbers"));
    private readonly RadioButton _text = UiKit.Radio(L("Str_Lbl_Text"));
    private readonly RadioButton _picture = UiKit.Radio(L("Str_Tool_Picture"));
    private readonly ComboBox _position = UiKit.Combo();

    /// <summary>The stamps as the dialog leaves them.</summary>
    internal StampSpec Spec { get; }

    internal StampDialog(Window owner, StampSpec start, Action<StampSpec> preview)
    {
        // The dialog edits a copy, so the caller's spec is untouched when the dialog is cancelled.
        Spec = start.Clone();
        _preview = preview;
        Title = "KillerPDF - " + L("Str_Stamp_Title");
        Width = 520;
        SizeToContent = SizeToContent.Height;
        UseLayoutRounding = true;
        DialogFrame.Configure(this, owner);
        var body = new StackPanel { Margin = new Thickness(20, 6, 20, 16) };

        _watermark.IsChecked = Spec.WmEnabled;
        _watermark.FontWeight = FontWeights.SemiBold;
        body.Children.Add(_watermark);
        (_text.IsChecked, _picture.IsChecked) = (!Spec.WmIsImage, Spec.WmIsImage);
        var browse = UiKit.Make(L("Str_Sign_Browse"));
        browse.Click += (_, _) => PickPicture();
        body.Children.Add(Fields(
            new StackPanel { Margin = new Thickness(0, 8, 0, 0), Children = { _text, _picture } },
            Field("Str_Lbl_Text", Spec.WmText),
            Labeled("Str_Tool_Picture", new DockPanel { Children = { Docked(browse), Box(Spec.WmImagePath, "picture") } }),
            Field("Str_Stamp_Scale", Number(Spec.WmImageScale)),
            Field("Str_Stamp_FontSize", Number(Spec.WmFontSize), "wmFontSize"),
            Field("Str_Stamp_Angle", Number(Spec.WmAngle)),
            Field("Str_Stamp_Opacity", Number(Spec.WmOpacity)),
            Field("Str_ExportDoc_Range", Spec.WmRange, "wmRange")));

        _numbers.IsChecked = Spec.NumbersEnabled;
        _numbers.FontWeight = FontWeights.SemiBold;
        _numbers.Margin = new Thickness(0, 14, 0, 4);
        body.Children.Add(_numbers);
        _position.ItemsSource = Positions.Select(position => L(position.Key)).ToArray();
        // FindIndex gives -1 when the spec's position is not in the list, and that becomes the
        // first entry.
        _position.SelectedIndex = Math.Max(0, Array.FindIndex(Positions, position => position.Edge == Spec.NumEdge && position.Alignment == Spec.NumAlignment));
        body.Children.Add(Fields(
            Field("Str_Stamp_Format", Spec.NumFormat),
            Field("Str_Stamp_StartAt", Spec.NumStart.ToString(CultureInfo.CurrentCulture)),
            Field("Str_Stamp_FontSize", Number(Spec.NumFontSize), "numFontSize"),
            Field("Str_Print_Margins", Number(Spec.NumMargin)),
            Labeled("Str_Stamp_Position", _position),
            Field("Str_ExportDoc_Range", Spec.NumRange, "numRange")));

        // Handlers are attached only after the controls hold their start values, so filling them
        // in raises no preview. The first preview comes on Loaded.
        foreach (var box in new ToggleButton[] { _watermark, _numbers, _text, _picture }) box.Click += (_, _) => Changed();
        _position.SelectionChanged += (_, _) => Changed();
        foreach (var field in _fields.Values) field.TextChanged += (_, _) => Changed();

        var cancel = UiKit.Make(L("Str_Btn_Cancel"));
        cancel.IsCancel = true;
        var apply = UiKit.Make(L("Str_Tf_Apply"), primary: true);
        apply.IsDefault = true;
        // Setting DialogResult closes the dialog. With both sections off, Apply closes it with
        // false, the same as Cancel.
        apply.Click += (_, _) => DialogResult = Spec.WmEnabled || Spec.NumbersEnabled;
        body.Children.Add(DialogParts.Footer(cancel, apply));
        Content = DialogFrame.Frame(this, owner, Title, Close, body);
        Loaded += (_, _) => Changed();
    }

    /// <summary>Reads the controls into the spec and shows it.</summary>
    private void Changed()
    {
        Spec.WmEnabled = _watermark.IsChecked == true;
        Spec.WmIsImage = _picture.IsChecked == true;
        Spec.WmText = _fields["Str_Lbl_Text"].Text;
        Spec.WmImagePath = _fields["picture"].Text;
        Spec.WmRange = _fields["wmRange"].Text;
        Spec.WmImageScale = Read("Str_Stamp_Scale", Spec.WmImageScale);
        Spec.WmFontSize = Read("wmFontSize", Spec.WmFontSize);
        // The angle may go down to -360; every other number read here must be 0 or more.
        Spec.WmAngle = Read("Str_Stamp_Angle", Spec.WmAngle, -360);
        // An opacity of 1.5 becomes 1.
        Spec.WmOpacity = Math.Clamp(Read("Str_Stamp_Opacity", Spec.WmOpacity), 0, 1);
        Spec.NumbersEnabled = _numbers.IsChecked == true;
        Spec.NumFormat = _fields["Str_Stamp_Format"].Text;
        Spec.NumRange = _fields["numRange"].Text;
        // Read as a double and truncated: "2.9" starts at 2.
        Spec.NumStart = (int)Read("Str_Stamp_StartAt", Spec.NumStart);
        Spec.NumFontSize = Read("numFontSize", Spec.NumFontSize);
        Spec.NumMargin = Read("Str_Print_Margins", Spec.NumMargin);
        (Spec.NumEdge, Spec.NumAlignment, _) = Positions[Math.Max(0, _position.SelectedIndex)];
        // The preview gets its own copy, so turning off a watermark whose picture is missing never
        // changes Spec.
        var shown = Spec.Clone();
        // A picture watermark shows once its picture is there.
        if (shown.WmIsImage && !File.Exists(shown.WmImagePath)) shown.WmEnabled = false;
        _preview(shown);
    }

    /// <summary>
    /// Parsed in the current culture, so "1,5" reads as 1.5 where the comma is the decimal sign.
    /// Text that does not parse, NaN, infinity and values below the least all keep the current
    /// value.
    /// </summary>
    private double Read(string key, double current, double least = 0) =>
        double.TryParse(_fields[key].Text, NumberStyles.Float, CultureInfo.CurrentCulture, out double value) && double.IsFinite(value) && value >= least ? value : current;

    private void PickPicture()
    {
        var picker = new FileDialog(FileDialogMode.Open)
        {
            Title = L("Str_Merge_AddImage"),
            Filter = L("Str_Merge_AddImage") + "|" + string.Join(";", ImagesToPdfPlan.Extensions.Select(extension => "*" + extension)),
        };
        if (picker.ShowDialog(this) != true) return;
        _picture.IsChecked = true;
        // Checking the radio in code raises no Click. The path's TextChanged runs the preview, and
        // by then the radio is already checked.
        _fields["picture"].Text = picker.FileNames[0];
    }

    /// <summary>A text field under its label, known by <paramref name="name"/> where two fields share a label.</summary>
    private FrameworkElement Field(string key, string text, string? name = null) => Labeled(key, Box(text, name ?? key));

    private TextBox Box(string text, string name)
    {
        var field = UiKit.Field();
        field.Text = text;
        return _fields[name] = field;
    }

    private static FrameworkElement Labeled(string key, FrameworkElement control)
    {
        control.Margin = new Thickness(0, 0, 12, 0);
        return new StackPanel { Children = { UiKit.GroupLabel(L(key)), control } };
    }

    private static UniformGrid Fields(params FrameworkElement[] cells)
    {
        var grid = new UniformGrid { Columns = 2 };
        foreach (var cell in cells) grid.Children.Add(cell);
        return grid;
    }

    private static Button Docked(Button button)
    {
        DockPanel.SetDock(button, Dock.Right);
        return button;
    }

    private static string Number(double value) => value.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Falls back to the key itself when there is no application or no such string resource.
    /// </summary>
    private static string L(string key) => Application.Current?.TryFindResource(key) as string ?? key;
}
