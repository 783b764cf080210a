using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using KillerPDF.Services;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Controls;

/// <summary>
/// Form text fields filled in place: a click on a field (with no tool chosen) opens an editor over
/// it, held to the field's length limit, in cells for a comb field; typing on a picked field starts
/// editing it. The values are
/// kept with the document's markup and written into the fields when it is saved or printed.
/// </summary>
internal sealed partial class PdfViewer
{
    private (int Page, Rect Box, string Name, bool Comb)? _field;
    private TextBox? _fieldBox;
    private FrameworkElement? _fieldHost;
    private Key _lastKey;

    /// <summary>The host's field commands from a field's menu: the border of the named field, and a
    /// field's look kept as a text-field preset.</summary>
    internal Action<string>? FieldBorder { get; set; }

    internal Action<PdfTextFieldPreset>? FieldPreset { get; set; }

    /// <summary>Opens the editor of the field under a point; false when there is none.</summary>
    private bool OpenField(DocumentSession session, int page, Point point)
    {
        if (session.Fields(page).FirstOrDefault(field => field.Box.Contains(point)) is not { Name.Length: > 0, Type: "Tx" } hit) return false;
        _field = (page, hit.Box, hit.Name, hit.Comb);
        EditField(session, session.FieldValue(hit.Name));
        return true;
    }

    /// <summary>The editor over the picked field, starting from <paramref name="text"/>.</summary>
    private void EditField(DocumentSession session, string text)
    {
        if (_field is not { } field) return;
        int limit = session.FieldLimits.GetValueOrDefault(field.Name);
        var box = new TextBox
        {
            Text = text, Width = field.Box.Width, Height = field.Box.Height, FontSize = Math.Clamp(field.Box.Height * 0.6, 4, 12),
            VerticalContentAlignment = VerticalAlignment.Center, Padding = new Thickness(0), BorderThickness = new Thickness(1),
            Background = Brushes.White, Foreground = Brushes.Black, CaretIndex = text.Length,
        };
        box.SetResourceReference(BorderBrushProperty, "PrimaryBrush");
        string previous = text;
        box.TextChanged += (_, _) =>
        {
            // A value already past the limit may only get shorter.
            if (FormTextLimit.Accepts(box.Text, previous, limit)) previous = box.Text;
            else
            {
                int caret = Math.Max(0, box.CaretIndex - (box.Text.Length - previous.Length));
                box.Text = previous;
                box.CaretIndex = Math.Min(caret, previous.Length);
            }
        };
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key is Key.Enter or Key.Escape)
            {
                CloseField(e.Key == Key.Enter);
                _surface.Focus();
                e.Handled = true;
            }
        };
        box.LostKeyboardFocus += (_, _) => Dispatcher.BeginInvoke(() => { if (_fieldBox == box) CloseField(); });
        _fieldBox = box;
        _fieldHost = field.Comb && limit > 0 ? new CombTextBox(box, limit, box.FontSize) : box;
        RepaintMarks();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => box.Focus());
    }

    /// <summary>Closes the field editor, keeping what it holds unless <paramref name="keep"/> is false;
    /// the field stays picked.</summary>
    private void CloseField(bool keep = true)
    {
        if (_fieldBox is not { } box || _field is not { } field || Active is not { } session) return;
        _fieldBox = null;
        (_fieldHost?.Parent as Panel)?.Children.Remove(_fieldHost);
        if (keep && box.Text != session.FieldValue(field.Name))
        {
            MarkupChanging?.Invoke(session);
            session.FormValues[field.Name] = box.Text;
            session.Dirty = true;
            MarkupChanged();
        }
        else RepaintMarks();
    }

    /// <summary>A typed character on a picked field opens its editor with that character.</summary>
    private void OnFieldTypeAhead(object sender, TextCompositionEventArgs e)
    {
        if (_field is null || _fieldBox is not null || Active is not { } session || e.Text.Length == 0 || Keyboard.FocusedElement is TextBox
            || !FormFieldTypeAhead.StartsEditing(_lastKey, Keyboard.Modifiers, e.Text[0])) return;
        EditField(session, e.Text);
        e.Handled = true;
    }

    /// <summary>The values typed into a page's fields, shown over them until the file carries
    /// them, and the open editor.</summary>
    private void PaintFields(DocumentSession session, int page, PageView view)
    {
        if (session.FormValues.Count == 0 && _fieldBox is null) return;
        var canvas = session.Canvas(page);
        foreach (var (box, name, _, _, _) in session.Fields(page))
        {
            if (_fieldBox is not null && _field?.Page == page && _field?.Name == name || !session.FormValues.TryGetValue(name, out var value)) continue;
            PlaceEditor(view, new TextBlock
            {
                Text = value, Width = box.Width, Height = box.Height, FontSize = Math.Clamp(box.Height * 0.6, 4, 12),
                Background = Brushes.White, Foreground = Brushes.Black, IsHitTestVisible = false,
            }, box.TopLeft, canvas);
        }
        if (_fieldHost is { } editor && _fieldBox is not null && _field is { } field && field.Page == page) PlaceEditor(view, editor, field.Box.TopLeft, canvas);
    }

    /// <summary>
    /// A field's menu: a signature field signed or initialled; a text or choice field's border; a
    /// text field's look (size, text size and ink, border, background) kept as a preset, and its
    /// unused space struck out with a Z mark, drawn below any text the field already shows.
    /// </summary>
    private bool FieldMenu(DocumentSession session, int page, Point point)
    {
        if (session.Fields(page).FirstOrDefault(field => field.Box.Contains(point)) is not { Name.Length: > 0 } hit) return false;
        var menu = new ContextMenu();
        void Add(string key, Action act)
        {
            var item = new MenuItem { Header = L(key) };
            item.Click += (_, _) => act();
            menu.Items.Add(item);
        }
        var widget = hit.Widget;
        if (hit.Type == "Sig" && widget.ObjectNumber is { } number)
        {
            Add("Str_Tool_Signature", () => FillSignField(false, number, page, hit.Box));
            Add("Str_Tool_Initials", () => FillSignField(true, number, page, hit.Box));
        }
        if (hit.Type is "Tx" or "Ch") Add("Str_FieldBorder_Title", () => FieldBorder?.Invoke(hit.Name));
        if (hit.Type == "Tx")
        {
            var (size, ink) = TextFieldPresetCapture.ParseDefaultAppearance(widget.DefaultAppearance);
            Add("Str_FieldPreset_SaveTitle", () => FieldPreset?.Invoke(new PdfTextFieldPreset("", widget.Right - widget.Left, widget.Top - widget.Bottom, size,
                new PdfTextFieldAppearanceStyle(ink, TextFieldPresetCapture.BorderStyleFromName(widget.BorderStyle), widget.BorderWidth ?? 1, widget.BorderColor, widget.FillColor))));
            var used = session.Words(page).Where(word => !word.Bounds.IsEmpty && hit.Box.Contains(word.Bounds)).Select(word => word.Bounds.Bottom - hit.Box.Top).DefaultIfEmpty(0).Max();
            if (FieldZMark.Points(hit.Box, used, 1) is { } outline)
                Add("Str_Tool_ZMark", () => AddMarks(session, page,
                [
                    new InkAnnotation { Points = [.. outline], StrokeWidth = FieldZMark.StrokePoints, HasFill = true, SquareEnds = true },
                ]));
        }
        if (menu.Items.Count == 0) return false;
        menu.IsOpen = true;
        return true;
    }

    internal sealed partial class DocumentSession
    {
        private readonly Dictionary<int, List<(Rect Box, string Name, string? Type, bool Comb, PdfFormWidgetInfo Widget)>> _widgets = [];
        private IReadOnlyDictionary<string, string?>? _fieldValues;
        private IReadOnlyDictionary<string, int>? _fieldLimits;

        /// <summary>A page's form fields: their boxes in the page's canvas, full names, kinds and widgets.</summary>
        internal List<(Rect Box, string Name, string? Type, bool Comb, PdfFormWidgetInfo Widget)> Fields(int page)
        {
            if (_widgets.TryGetValue(page, out var known)) return known;
            var info = Pages[page];
            var canvas = Canvas(page);
            return _widgets[page] = [.. new PdfFormWidgetReader(Parsed).Read(page).Select(widget => (RedactionGeometry.PageToCanvas(
                widget.Left - info.Left, widget.Bottom - info.Bottom, widget.Right - info.Left, widget.Top - info.Bottom,
                info.Width, info.Height, canvas.Width, canvas.Height, info.Rotation), widget.FieldName, widget.FieldType, widget.Comb, widget))];
        }

        /// <summary>What a field holds: what was typed into it, else what the file stores.</summary>
        internal string FieldValue(string name) => FormValues.TryGetValue(name, out var typed) ? typed
            : (_fieldValues ??= PdfFormDataExporter.Export(Parsed).Fields.GroupBy(field => field.Name).ToDictionary(group => group.Key, group => group.First().Value))
                .GetValueOrDefault(name) ?? "";

        /// <summary>The tightest length limit of each field name (FormTextLimit).</summary>
        internal IReadOnlyDictionary<string, int> FieldLimits => _fieldLimits ??= FormTextLimit.SmallestByName(Parsed);
    }
}
