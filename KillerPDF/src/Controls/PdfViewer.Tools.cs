using System.Globalization;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using KillerPDF.Features;
using KillerPDF.Services;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Controls;

/// <summary>
/// What the edit tools share: the tool chosen and its look, the markup each page carries (drawn
/// over the page as the thumbnails and the burn draw it), picking, moving, nudging, arranging and
/// copying marks, and what the host does for the tools (undo checkpoints, edits of the file
/// itself, its commands). Marks live in a page's canvas: the page as shown, in points, y down.
/// </summary>
internal sealed partial class PdfViewer
{
    /// <summary>Shared by every window of the process, so marks copy from one document to another.</summary>
    private static readonly MarkupClipboard Clipboard = new();

    private readonly List<PageAnnotation> _selected = [];
    private readonly DrawLookLease _lease = new();
    private EditTool? _tool;
    private Press? _press;
    private Action<int, PdfContentBounds>? _regionPick;

    /// <summary>Called before the front document's markup changes, so the host keeps the state for undo.</summary>
    internal Action<DocumentSession>? MarkupChanging { get; set; }

    /// <summary>Changes the front document's file (a crop, a redaction mark) through the host's pipeline.</summary>
    internal Action<Action<string>>? EditFile { get; set; }

    /// <summary>Runs one of the host's commands by its label key.</summary>
    internal Func<string, bool>? RunCommand { get; set; }

    /// <summary>Raised when the tool changes, so the host shows the tool's options bar.</summary>
    internal event Action? ToolChanged;

    internal EditTool? Tool => _tool;

    /// <summary>The look of the drawing tools; a mark picked while one is chosen lends its own.</summary>
    internal DrawToolLook Look { get; private set; } = new(Color.FromArgb(96, 255, 235, 59), Color.FromRgb(0xE0, 0x3C, 0x3C),
        Colors.Black, 255, 2);

    /// <summary>
    /// Chooses a tool, or none. An open text box is applied first; a text tool chosen over a
    /// reading selection marks it at once.
    /// </summary>
    internal void ChooseTool(EditTool? tool)
    {
        CommitText();
        CloseField();
        _tool = tool;
        _press = null;
        _crop = null;
        _erasing = false;
        // A calibration asked for by the scale dialog ends with its tool.
        _calibrating = false;
        _points.Clear();
        _placing = null;
        _regionPick = null;
        Deselect();
        if (tool is { } chosen && TextMarkupToolPolicy.MarksSelectionOnChoose(chosen, _selection is not null)) MarkSelection(chosen);
        _canvas.Cursor = tool is null ? null : Cursors.Cross;
        RepaintMarks();
        ToolChanged?.Invoke();
    }

    /// <summary>
    /// Lets the next drag over a page draw an area, as the crop tool's box, which goes to
    /// <paramref name="picked"/> with its page, in user space; the tool in hand is put down, and
    /// Escape or choosing a tool drops the area. Also in a document that may not be changed.
    /// </summary>
    internal void PickRegion(Action<int, PdfContentBounds> picked)
    {
        ChooseTool(null);
        _regionPick = picked;
        _canvas.Cursor = Cursors.Cross;
        _surface.Focus();
    }

    private void InitializeTools()
    {
        _canvas.PreviewMouseLeftButtonDown += OnPress;
        _canvas.PreviewMouseMove += OnDrag;
        _canvas.PreviewMouseLeftButtonUp += OnRelease;
        _canvas.PreviewMouseRightButtonUp += OnContext;
        _canvas.PreviewMouseWheel += OnPlacingWheel;
        PreviewKeyDown += OnToolKey;
        PreviewTextInput += OnFieldTypeAhead;
    }

    /// <summary>The page under a point of the pages' canvas, and the point in that page's canvas.</summary>
    private (int Page, PageView View, Point At)? At(MouseEventArgs e, int? page = null)
    {
        if (Active is not { } session) return null;
        foreach (var (index, view) in _views)
        {
            var local = e.GetPosition(view);
            if (page is null && (local.X < 0 || local.Y < 0 || local.X > view.Width || local.Y > view.Height) || page is { } only && only != index) continue;
            var canvas = session.Canvas(index);
            return (index, view, new Point(local.X * canvas.Width / view.Width, local.Y * canvas.Height / view.Height));
        }
        return null;
    }

    /// <summary>A press starts the chosen tool's gesture; without a tool it picks a mark (double
    /// click edits a text box) or a form field.</summary>
    private void OnPress(object sender, MouseButtonEventArgs e)
    {
        if (Active is not { } session || At(e) is not { } at) return;
        var (page, view, point) = at;
        if (_text is { } open)
        {
            // A press off the open text box applies it, and does nothing more.
            if (!TextEnterKeys.PressLeavesEdit(open.Box.IsMouseOver, false, false, false, false, false)) return;
            CommitText();
            e.Handled = true;
            return;
        }
        if (_fieldBox is { IsMouseOver: true }) return;
        CloseField();
        // The keys of the tools (OnToolKey) reach the viewer from here on.
        _surface.Focus();
        if (_regionPick is not null) _press = new(page, point, PointToScreen(e.GetPosition(this)));
        else if (!session.Access.MayModify) return;
        else if (_placing is not null)
        {
            PlaceSignature(session, page, point);
        }
        else if (_tool is null)
        {
            if (HitTest(session, page, point) is { } hit)
            {
                Select(page, hit, Keyboard.Modifiers.HasFlag(ModifierKeys.Control));
                _surface.Focus();
                if (e.ClickCount == 2 && hit is TextAnnotation text) OpenText(session, page, point, text);
                else _press = new(page, point, PointToScreen(e.GetPosition(this))) { Moving = true };
            }
            else if (OpenField(session, page, point)) { }
            else
            {
                // Nothing picked here: links and the page's text keep the press.
                _field = null;
                if (_selected.Count == 0) return;
                Deselect();
                RepaintMarks();
                return;
            }
        }
        else if (_tool == EditTool.Text) OpenText(session, page, point, session.Markup(page).OfType<TextAnnotation>()
            .LastOrDefault(text => new Rect(text.Position, text.FootprintSize).Contains(point)));
        else if (_tool == EditTool.Measure && _measureKind != MeasurementKind.Distance) AddMeasurePoint(session, page, point, e.ClickCount == 2);
        else _press = new(page, point, PointToScreen(e.GetPosition(this)));
        if (_press is not null) _canvas.CaptureMouse();
        e.Handled = true;
    }

    private void OnDrag(object sender, MouseEventArgs e)
    {
        if (Active is not { } session) return;
        if (_press is not { } press)
        {
            Hover(session, e);
            return;
        }
        if (At(e, press.Page) is not { } at) return;
        var point = at.At;
        if (press.Moving)
        {
            if (!press.Started && DragStartGate.StillAClick(this, press.Screen, e.GetPosition(this))) return;
            if (!press.Started) MarkupChanging?.Invoke(session);
            press.Started = true;
            var members = ReplacementLayers.MoveMembers(_selected, session.Markup(press.Page));
            var by = AnnotationNudge.ClampDelta(members.Select(item => new AnnotationNudge.Constraint(Bounds(item), session.Canvas(press.Page))), point - press.Last);
            foreach (var item in members) Move(item, by);
            press.Last += by;
            session.Dirty = true;
        }
        else if (_tool is EditTool.Draw || _erasing) press.Points.Add(point);
        else press.Last = point;
        InvalidateMarkup(press.Page);
    }

    /// <summary>The release finishes the gesture: the tool's mark is made, a move is kept.</summary>
    private void OnRelease(object sender, MouseButtonEventArgs e)
    {
        if (_press is not { } press || Active is not { } session) return;
        _press = null;
        _canvas.ReleaseMouseCapture();
        e.Handled = true;
        if (press.Moving)
        {
            if (press.Started) MarkupChanged();
            else RepaintMarks();
            return;
        }
        var box = new Rect(press.Start, press.Last);
        if (_regionPick is { } picked)
        {
            (_regionPick, _canvas.Cursor) = (null, null);
            RepaintMarks();
            if (box.Width > 1 && box.Height > 1) picked(press.Page, UserBox(session, press.Page, box));
            return;
        }
        switch (_tool)
        {
            case EditTool.Highlight when _erasing:
                Erase(session, press.Page, press.Points);
                break;
            case EditTool.Highlight or EditTool.Underline or EditTool.Strikethrough or EditTool.Squiggly:
                MarkText(session, press.Page, press.Start, press.Last, _tool.Value);
                break;
            case EditTool.Draw when press.Points.Count > 1:
                AddInk(session, press.Page, press.Points, false);
                break;
            case EditTool.Line when (press.Last - press.Start).Length > 1:
                AddInk(session, press.Page, [press.Start, press.Last], false);
                break;
            case EditTool.Shape when box.Width > 1 && box.Height > 1:
                AddInk(session, press.Page, ShapePoints(box), true);
                break;
            case EditTool.Measure:
                FinishMeasure(session, press.Page, [press.Start, press.Last]);
                break;
            case EditTool.Crop when box.Width > 1 && box.Height > 1:
                _crop = (press.Page, box);
                break;
            case EditTool.Redact when box.Width > 1 && box.Height > 1:
                MarkForRedaction(session, press.Page, box);
                break;
        }
        RepaintMarks();
    }

    /// <summary>The pointer over a page: the markup tools show an I-beam over text, the signature
    /// stamp follows it.</summary>
    private void Hover(DocumentSession session, MouseEventArgs e)
    {
        if (At(e) is not { } at) return;
        if (_tool is { } tool and (EditTool.Highlight or EditTool.Underline or EditTool.Strikethrough or EditTool.Squiggly))
            _canvas.Cursor = TextMarkupToolPolicy.Cursor(tool, false, session.Words(at.Page).Any(word => word.Bounds.Contains(at.At)));
        if (_placing is not null || _points.Count > 0)
        {
            _hover = (at.Page, at.At);
            InvalidateMarkup(at.Page);
        }
    }

    private (int Page, Point At)? _hover;

    /// <summary>The topmost mark under a point, picked by the area it draws; a hidden replacement
    /// half is still picked where it lies, so its menu can show it again.</summary>
    private static PageAnnotation? HitTest(DocumentSession session, int page, Point point)
    {
        var slop = new Size(3, 3);
        return session.Markup(page).LastOrDefault(item => (ReplacementLayers.IsVisible(item) || ReplacementLayers.ShowsWhenHidden(item))
            && Rect.Inflate(Bounds(item), slop).Contains(point));
    }

    /// <summary>The box a mark stands in: a markup's own box, otherwise the area it draws.</summary>
    internal static Rect Bounds(PageAnnotation item) => item is HighlightAnnotation highlight ? highlight.Bounds : PdfEngineBurn.Area(item);

    private void Select(int page, PageAnnotation item, bool add)
    {
        if (!add || _selected.Count > 0 && _selected[0].PageIndex != page) Deselect();
        if (!_selected.Contains(item)) _selected.AddRange(ReplacementLayers.SelectionMembers(item, Active!.Markup(page)).Except(_selected));
        if (!_lease.IsActive) _lease.Borrow(Look);
        Look = LookOf(item, Look);
        _lease.Note(Look);
        RepaintMarks();
        ToolChanged?.Invoke();
    }

    /// <summary>Lets go of the picked marks; the tool gets its own look back.</summary>
    private void Deselect()
    {
        if (_selected.Count == 0) return;
        _selected.Clear();
        if (_lease.Release(Look) is { } back) Look = back;
        ToolChanged?.Invoke();
    }

    /// <summary>A picked mark's colours and width, lent to the options bar.</summary>
    private static DrawToolLook LookOf(PageAnnotation item, DrawToolLook look) => item switch
    {
        CoverAnnotation => look,
        HighlightAnnotation { Style: HighlightStyle.Highlight } highlight => look with { Highlight = highlight.GetColor() },
        HighlightAnnotation highlight => look with { Line = Color.FromRgb(highlight.ColorR, highlight.ColorG, highlight.ColorB), Opacity = highlight.ColorA },
        InkAnnotation ink => look with { Draw = Color.FromRgb(ink.ColorR, ink.ColorG, ink.ColorB), Opacity = ink.ColorA, Width = ink.StrokeWidth },
        MeasurementAnnotation measurement => look with { Line = Color.FromRgb(measurement.ColorR, measurement.ColorG, measurement.ColorB), Width = measurement.StrokeWidth },
        _ => look,
    };

    /// <summary>
    /// Sets the look from the options bar: the tool's look changes, and so do the picked marks (one
    /// undo step for a slider's whole gesture, which <paramref name="newGesture"/> tells).
    /// </summary>
    internal void SetLook(DrawToolLook look, bool newGesture = true)
    {
        Look = look;
        if (_selected.Count == 0 || Active is not { } session) return;
        _lease.Note(look);
        if (newGesture) MarkupChanging?.Invoke(session);
        foreach (var item in _selected)
            switch (item)
            {
                case CoverAnnotation: break;
                case HighlightAnnotation { Style: HighlightStyle.Highlight } highlight:
                    (highlight.ColorR, highlight.ColorG, highlight.ColorB, highlight.ColorA) = (look.Highlight.R, look.Highlight.G, look.Highlight.B, look.Highlight.A);
                    break;
                case HighlightAnnotation highlight:
                    (highlight.ColorR, highlight.ColorG, highlight.ColorB, highlight.ColorA) = (look.Line.R, look.Line.G, look.Line.B, look.Opacity);
                    break;
                case InkAnnotation ink:
                    (ink.ColorR, ink.ColorG, ink.ColorB, ink.ColorA, ink.StrokeWidth) = (look.Draw.R, look.Draw.G, look.Draw.B, look.Opacity, look.Width);
                    break;
                case MeasurementAnnotation measurement:
                    measurement.SetColor(look.Line);
                    measurement.StrokeWidth = look.Width;
                    break;
            }
        session.Dirty = true;
        MarkupChanged();
    }

    /// <summary>Moves a mark by a vector, every point of it.</summary>
    private static void Move(PageAnnotation item, Vector by)
    {
        static void Shift(List<Point> points, Vector by)
        {
            for (int i = 0; i < points.Count; i++) points[i] += by;
        }
        switch (item)
        {
            case HighlightAnnotation highlight:
                highlight.Bounds = Rect.Offset(highlight.Bounds, by);
                foreach (var erase in highlight.Erases ?? []) Shift(erase.Points, by);
                break;
            case TextAnnotation text: text.Position += by; break;
            case PlacedAnnotation placed: placed.Position += by; break;
            case InkAnnotation ink: Shift(ink.Points, by); break;
            case MeasurementAnnotation measurement:
                Shift(measurement.Points, by);
                if (measurement.LabelCenter is { } centre) measurement.LabelCenter = centre + by;
                break;
        }
    }

    /// <summary>Puts a mark in a new box: a picture keeps its shape, drawn marks are stretched.</summary>
    private static void Fit(PageAnnotation item, Rect to)
    {
        var from = Bounds(item);
        if (from.IsEmpty || to.IsEmpty) return;
        switch (item)
        {
            case HighlightAnnotation highlight: highlight.Bounds = to; break;
            case TextAnnotation text:
                text.Position = to.TopLeft;
                (text.Width, text.Height) = (TextTurn.Footprint(text.Rotation, to.Width, to.Height).Width, TextTurn.Footprint(text.Rotation, to.Width, to.Height).Height);
                break;
            case PlacedAnnotation placed:
                placed.Position = to.TopLeft;
                placed.Scale = to.Width / placed.SourceWidth;
                break;
            default:
                var map = new Matrix(from.Width > 0 ? to.Width / from.Width : 1, 0, 0, from.Height > 0 ? to.Height / from.Height : 1, 0, 0);
                map.OffsetX = to.X - from.X * map.M11;
                map.OffsetY = to.Y - from.Y * map.M22;
                var points = (item as InkAnnotation)?.Points ?? ((MeasurementAnnotation)item).Points;
                for (int i = 0; i < points.Count; i++) points[i] = map.Transform(points[i]);
                if (item is MeasurementAnnotation measurement) measurement.LabelCenter = MeasurementGeometry.AutoLabelCenter(measurement);
                break;
        }
    }

    /// <summary>Adds marks to a page as one undoable change.</summary>
    private void AddMarks(DocumentSession session, int page, IReadOnlyList<PageAnnotation> items)
    {
        if (items.Count == 0) return;
        MarkupChanging?.Invoke(session);
        foreach (var item in items) item.PageIndex = page;
        session.Markup(page).AddRange(items);
        session.Dirty = true;
        Deselect();
        MarkupChanged();
    }

    private void RemoveSelected()
    {
        if (Active is not { } session || _selected.Count == 0) return;
        MarkupChanging?.Invoke(session);
        session.Markup(_selected[0].PageIndex).RemoveAll(_selected.Contains);
        session.Dirty = true;
        Deselect();
        MarkupChanged();
    }

    /// <summary>Copies the picked marks (a replacement half brings its pair) to the private
    /// clipboard, stamped with the system clipboard's counter.</summary>
    private void CopySelected()
    {
        if (Active is not { } session || _selected.Count == 0) return;
        var members = ReplacementLayers.CopyMembers(_selected, session.Markup(_selected[0].PageIndex));
        Clipboard.Set(members.Select(item => DocumentSession.Clone(item, false)), MarkupClipboard.SystemSequence());
    }

    /// <summary>Pastes copied marks onto the current page, a little offset when they land where they came from.</summary>
    private void Paste()
    {
        if (Active is not { } session || !Clipboard.IsCurrent(MarkupClipboard.SystemSequence())) return;
        var items = Clipboard.Items.Select(item => DocumentSession.Clone(item, false)).ToList();
        var pairs = items.Where(item => item.PairId.Length > 0).Select(item => item.PairId).Distinct().ToDictionary(id => id, _ => Guid.NewGuid().ToString("N"));
        foreach (var item in items)
        {
            if (pairs.TryGetValue(item.PairId, out var pair)) item.PairId = pair;
            if (item.PageIndex == session.Page) Move(item, new Vector(12, 12));
        }
        AddMarks(session, session.Page, items);
        _selected.AddRange(items);
        RepaintMarks();
    }

    /// <summary>Delete, arrows (nudge, kept on the page), copy and paste for the picked marks;
    /// Escape and Enter for the gestures that take several clicks.</summary>
    private void OnToolKey(object sender, KeyEventArgs e)
    {
        _lastKey = e.Key;
        if (Active is not { } session || Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase) return;
        var modifiers = Keyboard.Modifiers;
        switch (e.Key)
        {
            case Key.Escape when _placing is not null || _points.Count > 0 || _crop is not null || _regionPick is not null:
                (_placing, _crop, _regionPick) = (null, null, null);
                _canvas.Cursor = _tool is null ? null : Cursors.Cross;
                _points.Clear();
                break;
            case Key.Enter when _points.Count > 0:
                FinishMeasure(session, _pointsPage, [.. _points]);
                break;
            case Key.Delete when _selected.Count > 0:
                RemoveSelected();
                break;
            case Key.C when modifiers == ModifierKeys.Control && _selected.Count > 0:
                CopySelected();
                break;
            case Key.V when modifiers == ModifierKeys.Control && Clipboard.IsCurrent(MarkupClipboard.SystemSequence()):
                Paste();
                break;
            case Key.Left or Key.Right or Key.Up or Key.Down when _selected.Count > 0:
                double step = modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1;
                var requested = e.Key switch { Key.Left => new Vector(-step, 0), Key.Right => new Vector(step, 0), Key.Up => new Vector(0, -step), _ => new Vector(0, step) };
                int page = _selected[0].PageIndex;
                var members = ReplacementLayers.MoveMembers(_selected, session.Markup(page));
                var by = AnnotationNudge.ClampDelta(members.Select(item => new AnnotationNudge.Constraint(Bounds(item), session.Canvas(page))), requested);
                if (by == default) break;
                MarkupChanging?.Invoke(session);
                foreach (var item in members) Move(item, by);
                session.Dirty = true;
                MarkupChanged();
                break;
            default:
                return;
        }
        RepaintMarks();
        e.Handled = true;
    }

    /// <summary>The picked marks' menu: delete, copy, turn, and the arrange actions that apply to
    /// as many marks as are picked.</summary>
    private void OnContext(object sender, MouseButtonEventArgs e)
    {
        if (Active is not { } session || At(e) is not { } at || !session.Access.MayModify) return;
        if (_tool is null && _selected.Count == 0 && (FieldMenu(session, at.Page, at.At) || PictureMenu(session, at.Page, at.At)))
        {
            e.Handled = true;
            return;
        }
        if (_selected.Count == 0 || HitTest(session, at.Page, at.At) is not { } hit || !_selected.Contains(hit)) return;
        e.Handled = true;
        var menu = new ContextMenu();
        menu.Items.Add(Entry("Str_Lbl_Delete", RemoveSelected));
        menu.Items.Add(Entry("Str_DocumentTools_Copy", CopySelected));
        if (_selected is [ImageAnnotation or TextAnnotation])
            menu.Items.Add(Entry("Str_Tool_Turn", () => Change(session, () =>
            {
                if (_selected[0] is ImageAnnotation picture) PictureTurn.Turn(picture, 90);
                else if (_selected[0] is TextAnnotation text) text.Rotation = TextTurn.Normalize(text.Rotation + 90);
            })));
        var arrange = new MenuItem { Header = L("Str_Tool_Arrange") };
        foreach (var action in Enum.GetValues<AnnotationArrange.Action>().Where(action => !AnnotationArrange.IsFit(action) && AnnotationArrange.Applies(action, _selected.Count)))
            arrange.Items.Add(Entry("Str_Arrange_" + action, () => Change(session, () =>
            {
                var boxes = AnnotationArrange.Apply([.. _selected.Select(Bounds)], action);
                for (int i = 0; i < boxes.Length; i++) Fit(_selected[i], boxes[i]);
            })));
        if (arrange.Items.Count > 0) menu.Items.Add(arrange);
        if (ReplacementLayers.FindPair(hit, session.Markup(at.Page)) is { } pair)
        {
            var card = PairCard(session, pair);
            var layers = new MenuItem { Header = card.Title };
            foreach (var row in card.Rows)
            {
                if (layers.Items.Count > 0) layers.Items.Add(new Separator());
                foreach (var tile in row)
                {
                    var item = new MenuItem { Header = tile.Caption, IsChecked = tile.Checked == true, IsEnabled = tile.Enabled,
                        Icon = new TextBlock { Text = tile.Glyph, FontFamily = UiKit.IconFont } };
                    item.Click += (_, _) => tile.Act();
                    layers.Items.Add(item);
                }
            }
            menu.Items.Add(layers);
        }
        menu.IsOpen = true;

        MenuItem Entry(string key, Action act)
        {
            var item = new MenuItem { Header = L(key) };
            item.Click += (_, _) => act();
            return item;
        }
    }

    /// <summary>
    /// The layer rows of a replacement pair: the pair, its cover and its text, each shown or
    /// hidden and held in place or free to move, and the pair linked (moved and picked as one).
    /// </summary>
    private ViewerObjectCard PairCard(DocumentSession session, ReplacementPair pair)
    {
        var rows = Enum.GetValues<ReplacementLayer>().Select(layer =>
        {
            var (name, visible, locked) = layer switch
            {
                ReplacementLayer.Group => (L("Str_Replace_LayerGroup"), pair.Text.PairVisible, pair.Text.PairMovementLocked),
                ReplacementLayer.Cover => (L("Str_Replace_LayerCover"), pair.Cover.IsVisible, pair.Cover.IsMovementLocked),
                _ => (L("Str_Replace_LayerText"), pair.Text.IsVisible, pair.Text.IsMovementLocked),
            };
            ViewerCardTile Toggle(int glyph, string key, bool on, Action<bool> set) =>
                new(char.ConvertFromUtf32(glyph), string.Format(L(key), name), "", () => Change(session, () => set(!on)), true) { Checked = on };
            List<ViewerCardTile> row =
            [
                Toggle(0xE7B3, "Str_Replace_Shown", visible, on => ReplacementLayers.SetVisibility(pair, layer, on)),
                Toggle(0xE72E, "Str_Replace_Locked", locked, on => ReplacementLayers.SetMovementAllowed(pair, layer, !on)),
            ];
            if (ReplacementLayers.ShowsLinkToggle(layer))
                row.Add(Toggle(0xE71B, "Str_Replace_Linked", pair.Text.PairLinked, on => ReplacementLayers.SetLinked(pair, on)));
            return (IReadOnlyList<ViewerCardTile>)row;
        }).ToList();
        return new(pair.Text.PageIndex, L("Str_Replace_Layers"), pair.Text.Content, rows);
    }

    /// <summary>One undoable change of the picked marks.</summary>
    private void Change(DocumentSession session, Action change)
    {
        MarkupChanging?.Invoke(session);
        change();
        session.Dirty = true;
        MarkupChanged();
    }

    /// <summary>Another document, or the document reloaded: what was picked or half drawn is gone,
    /// and so are open editors.</summary>
    private void DropGestures()
    {
        foreach (var editor in new FrameworkElement?[] { _text?.Box, _fieldHost }) (editor?.Parent as Panel)?.Children.Remove(editor);
        (_text, _fieldBox, _field, _press, _crop, _hover) = (null, null, null, null, null, null);
        _points.Clear();
        Deselect();
    }

    /// <summary>Redraws one page's markup only, as a gesture goes on.</summary>
    private void InvalidateMarkup(int page)
    {
        if (_views.TryGetValue(page, out var view)) foreach (var layer in view.Marks.Children.OfType<MarkupLayer>()) layer.InvalidateVisual();
    }

    /// <summary>The page's markup layer, under its links, and the open editors over it.</summary>
    private void PaintMarkup(DocumentSession session, int page, PageView view)
    {
        view.Marks.Children.Insert(0, new MarkupLayer(this, session, page) { Width = view.Width, Height = view.Height, IsHitTestVisible = false });
        PaintFields(session, page, view);
        if (_text is { } open && open.Page == page) PlaceEditor(view, open.Box, EditorCorner(open), session.Canvas(page));
    }

    /// <summary>
    /// Where the text box editor goes so that its text lies where the mark's does
    /// (PdfTextEditPlacement): its border and padding stand before and above the text's origin,
    /// which is what is kept when it is applied.
    /// </summary>
    private static Point EditorCorner(TextEdit open)
    {
        var (box, at) = (open.Box, open.At);
        double border = box.BorderThickness.Left, baseline = box.FontFamily.Baseline;
        return new(PdfTextEditPlacement.LeftFromOrigin(at.X, border, box.Padding.Left, at.X),
            PdfTextEditPlacement.TopFromBaseline(at.Y + baseline * box.FontSize - box.Padding.Top, baseline, box.FontSize, border, at.Y));
    }

    /// <summary>Puts an editor at a point of the page's canvas, scaled with the page.</summary>
    private static void PlaceEditor(PageView view, FrameworkElement editor, Point at, Size canvas)
    {
        double k = view.Width / canvas.Width;
        editor.LayoutTransform = new ScaleTransform(k, k);
        Canvas.SetLeft(editor, at.X * k);
        Canvas.SetTop(editor, at.Y * k);
        if (!view.Marks.Children.Contains(editor))
        {
            (editor.Parent as Panel)?.Children.Remove(editor);
            view.Marks.Children.Add(editor);
        }
    }

    /// <summary>What the layer draws: the page's redaction marks, its visible marks, the labels of
    /// its measurements, the picked marks' boxes and the gesture going on.</summary>
    private void DrawMarkup(DrawingContext context, DocumentSession session, int page, double hairline)
    {
        var info = session.Pages[page];
        var canvas = session.Canvas(page);
        var red = new Pen(Brushes.Red, hairline * 1.5);
        foreach (var mark in session.RedactionMarks.Where(mark => mark.PageIndex == page))
            context.DrawRectangle(new SolidColorBrush(Color.FromArgb(48, 0, 0, 0)), red, RedactionGeometry.PageToCanvas(mark.Left, mark.Bottom, mark.Right, mark.Top,
                info.Width, info.Height, canvas.Width, canvas.Height, info.Rotation));
        double dip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var item in session.Markup(page).Where(item => ReplacementLayers.IsVisible(item) && item != _text?.Editing))
        {
            ThumbnailOverlay.Draw(context, item, Picture);
            if (item is MeasurementAnnotation { IsVisibleOnScreen: true } measurement && MeasurementGeometry.IsUsable(measurement))
                DrawLabel(context, measurement, dip);
        }
        var accent = new Pen(UiKit.Brush("PrimaryBrush", Brushes.DodgerBlue), hairline * 1.5) { DashStyle = DashStyles.Dash };
        foreach (var item in _selected.Where(item => item.PageIndex == page)) context.DrawRectangle(null, accent, Rect.Inflate(Bounds(item), 2 * hairline, 2 * hairline));
        if (_crop is { } crop && crop.Page == page) context.DrawRectangle(null, accent, crop.Box);
        if (_field is { } field && field.Page == page) context.DrawRectangle(null, accent, field.Box);
        var look = new Pen(new SolidColorBrush(ToolColor()), Math.Max(hairline, Look.Width));
        if (_press is { Moving: false } press && press.Page == page)
        {
            if (_tool is EditTool.Draw or EditTool.Line or EditTool.Measure || _erasing)
            {
                var line = _tool == EditTool.Draw || _erasing ? press.Points : [press.Start, press.Last];
                if (_erasing) look = new Pen(new SolidColorBrush(Color.FromArgb(96, 128, 128, 128)), 2 * EraserRadius) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
                for (int i = 1; i < line.Count; i++) context.DrawLine(look, line[i - 1], line[i]);
            }
            else context.DrawRectangle(null, _tool == EditTool.Redact ? red : accent, new Rect(press.Start, press.Last));
        }
        if (_points.Count > 0 && _pointsPage == page)
        {
            var line = _hover is { } hover && hover.Page == page ? [.. _points, hover.At] : _points;
            for (int i = 1; i < line.Count; i++) context.DrawLine(look, line[i - 1], line[i]);
        }
        if (_placing is { } placing && _hover is { } at && at.Page == page)
        {
            placing.Position = at.At - new Vector(placing.SourceWidth * placing.Scale / 2, placing.SourceHeight * placing.Scale / 2);
            context.PushOpacity(0.6);
            ThumbnailOverlay.Draw(context, placing, Picture);
            context.Pop();
        }
    }

    /// <summary>A measurement's value at its label centre, with its endpoint ticks for a distance.</summary>
    private static void DrawLabel(DrawingContext context, MeasurementAnnotation measurement, double dip)
    {
        var brush = new SolidColorBrush(measurement.GetColor());
        var pen = new Pen(brush, Math.Max(1, measurement.StrokeWidth));
        foreach (var (start, end) in MeasurementGeometry.DistanceTicks(measurement, 1)) context.DrawLine(pen, start, end);
        var text = new FormattedText(MeasurementGeometry.Label(measurement, 1, CultureInfo.CurrentCulture), CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight, new Typeface(UiKit.UiFont, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), measurement.LabelSize, brush, dip);
        var box = MeasurementGeometry.LabelBox(measurement.LabelCenter ?? MeasurementGeometry.AutoLabelCenter(measurement), text.Width, measurement.LabelSize);
        measurement.LabelBounds = box;
        context.DrawRectangle(new SolidColorBrush(Color.FromArgb(220, 255, 255, 255)), null, box);
        context.DrawText(text, new Point(box.X + (box.Width - text.Width) / 2, box.Y + (box.Height - text.Height) / 2));
    }

    /// <summary>The colour the chosen tool draws in.</summary>
    private Color ToolColor() => _tool switch
    {
        EditTool.Highlight => Look.Highlight,
        EditTool.Draw => Color.FromArgb(Look.Opacity, Look.Draw.R, Look.Draw.G, Look.Draw.B),
        _ => Color.FromArgb(Look.Opacity, Look.Line.R, Look.Line.G, Look.Line.B),
    };

    /// <summary>A placed mark's picture, decoded once and turned as the mark is.</summary>
    internal static BitmapSource? Picture(PlacedAnnotation placed)
    {
        if (placed.CachedBitmap is { } known) return known;
        string? data = placed is ImageAnnotation image ? image.ImageData : ((SignatureAnnotation)placed).ImageData;
        if (string.IsNullOrEmpty(data)) return null;
        using var stream = new MemoryStream(Convert.FromBase64String(data));
        BitmapSource picture = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        if (placed is ImageAnnotation { Rotation: not 0 } turned) picture = new TransformedBitmap(picture, new RotateTransform(turned.Rotation));
        picture.Freeze();
        return placed.CachedBitmap = picture;
    }

    /// <summary>A press and what it became: the tool's stroke or box, or a move of the picked marks.</summary>
    private sealed class Press(int page, Point start, Point screen)
    {
        internal int Page { get; } = page;
        internal Point Start { get; } = start;
        internal Point Screen { get; } = screen;
        internal List<Point> Points { get; } = [start];
        internal Point Last { get; set; } = start;
        internal bool Moving { get; init; }
        internal bool Started { get; set; }
    }

    /// <summary>A page's markup, in the page's canvas scaled to the page's place.</summary>
    private sealed class MarkupLayer(PdfViewer viewer, DocumentSession session, int page) : FrameworkElement
    {
        protected override void OnRender(DrawingContext context)
        {
            if (page >= session.Pages.Count) return;
            var canvas = session.Canvas(page);
            double k = ActualWidth / canvas.Width;
            context.PushTransform(new ScaleTransform(k, ActualHeight / canvas.Height));
            viewer.DrawMarkup(context, session, page, 1 / k);
            context.Pop();
        }
    }

    /// <summary>The markup, typed form values and measuring scales of a document, as undo keeps them.</summary>
    internal sealed record MarkupSnapshot(Dictionary<int, List<PageAnnotation>> Annotations, Dictionary<string, string> FormValues,
        Dictionary<int, PdfMeasurementProfile> Scales);

    internal sealed partial class DocumentSession
    {
        private static readonly JsonSerializerOptions CloneJson = new() { IgnoreReadOnlyProperties = true };
        private IReadOnlyList<PdfEngineIntegration.RedactionMarkData>? _redactionMarks;

        /// <summary>Each page's markup, by page index, in the page's canvas.</summary>
        internal Dictionary<int, List<PageAnnotation>> Annotations { get; private set; } = [];

        /// <summary>Text typed into the form's fields, by field name; written into the file on save.</summary>
        internal Dictionary<string, string> FormValues { get; private set; } = [];

        /// <summary>The measuring scale of each page that has one.</summary>
        internal Dictionary<int, PdfMeasurementProfile> Scales { get; private set; } = [];

        /// <summary>The redaction marks the document carries, read once a revision.</summary>
        internal IReadOnlyList<PdfEngineIntegration.RedactionMarkData> RedactionMarks => _redactionMarks ??= [.. PdfEngineIntegration.ReadRedactionMarks(Parsed)];

        internal bool HasMarkup => Annotations.Values.Any(items => items.Count > 0) || FormValues.Count > 0;

        /// <summary>The canvas of a page: its visible box as shown, in points.</summary>
        internal Size Canvas(int page) => Canvas(Pages[page], 0);

        private static Size Canvas(PdfPageInformation page, int turn) => (page.Rotation + turn) % 180 == 0
            ? new Size(page.Width, page.Height) : new Size(page.Height, page.Width);

        internal List<PageAnnotation> Markup(int page) => Annotations.TryGetValue(page, out var items) ? items : Annotations[page] = [];

        internal MarkupSnapshot Snapshot() => new(Copy(Annotations), new(FormValues), new(Scales));

        internal void Restore(MarkupSnapshot? snapshot)
        {
            if (snapshot is null) return;
            Annotations = Copy(snapshot.Annotations);
            FormValues = new(snapshot.FormValues);
            Scales = new(snapshot.Scales);
        }

        private static Dictionary<int, List<PageAnnotation>> Copy(Dictionary<int, List<PageAnnotation>> annotations) =>
            annotations.ToDictionary(pair => pair.Key, pair => pair.Value.Select(item => Clone(item, true)).ToList());

        /// <summary>A separate copy of a mark; <paramref name="sameMark"/> keeps its identity, as undo wants.</summary>
        internal static PageAnnotation Clone(PageAnnotation item, bool sameMark)
        {
            var copy = (PageAnnotation)JsonSerializer.Deserialize(JsonSerializer.Serialize(item, item.GetType(), CloneJson), item.GetType(), CloneJson)!;
            if (sameMark) copy.CopyHistoryIdentityFrom(item);
            return copy;
        }

        /// <summary>
        /// The file to save (to <paramref name="destination"/>) or print: the file shown when nothing
        /// was marked or typed, otherwise a plain copy with the form values and the markup written in.
        /// </summary>
        internal string WithMarkup(string? destination = null) => CopyToSave(destination).Path;

        /// <summary><see cref="WithMarkup"/>, with the pictures the markup could not carry into it.</summary>
        internal SavedCopy CopyToSave(string? destination = null)
        {
            if (!HasMarkup) return new(Path, 0);
            if (destination is not null && string.Equals(System.IO.Path.GetFullPath(Path), System.IO.Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
            {
                // The tab goes on showing the file without its markup, which the save writes over.
                string shown = App.MakeTempFile("open");
                File.Copy(Path, shown);
                Path = shown;
            }
            string copy = App.MakeTempFile("save");
            Document.SavePlainThrowawayCopy(copy);
            return new(copy, WriteMarkup(copy, Annotations, FormValues));
        }

        /// <summary>
        /// Takes the markup through an edit of the plain working copy: it stays here with
        /// <paramref name="keep"/> (moved by the edit when pages move), otherwise it is written into
        /// the copy and comes back out when the result is loaded, where its page kept its place and
        /// frame; measurements, which have no editable form in a file, stay in it as the plain
        /// annotations save writes for them, on the pages the edit gives them. The edit's quarter
        /// turns by page, which <paramref name="remapRotations"/> fills in, turn the marks along.
        /// </summary>
        internal void CarryMarkup(string path, Action<Dictionary<int, int>>? remapRotations, bool keep)
        {
            var turns = new Dictionary<int, int>();
            remapRotations?.Invoke(turns);
            if (keep)
            {
                foreach (var (page, turn) in turns)
                    if (Annotations.TryGetValue(page, out var kept)) AnnotationRotate.Remap(kept, turn, Canvas(page).Width, Canvas(page).Height);
                return;
            }
            var marks = Copy(Annotations);
            foreach (var (page, turn) in turns)
                if (marks.TryGetValue(page, out var items)) AnnotationRotate.Remap(items, turn, Canvas(page).Width, Canvas(page).Height);
            WriteMarkup(path, marks, FormValues, turns);
        }

        /// <summary>
        /// Moves the markup along with an edit that moves pages (kept here through it, as the
        /// file's records hold their page and frame): <paramref name="map"/> gives a mark's new
        /// page and the shift it takes there, or null when its page is gone.
        /// </summary>
        internal void MoveMarkup(Func<PageAnnotation, (int Page, Vector Shift)?> map)
        {
            var marks = Annotations.Values.SelectMany(items => items).ToList();
            Annotations = [];
            foreach (var item in marks)
                if (map(item) is (var page, var shift))
                {
                    Move(item, shift);
                    item.PageIndex = page;
                    Markup(page).Add(item);
                }
        }

        /// <summary>
        /// The form values, then each visible mark as an annotation of its own drawn as it shows
        /// (PdfEngineBurn), carrying its editing model (PdfOverlayAnnotations), so it stays
        /// editable when the file is opened again; a hidden replacement half goes as one that
        /// draws nothing, so it opens again hidden. Returns how many pictures were left out.
        /// </summary>
        private int WriteMarkup(string path, Dictionary<int, List<PageAnnotation>> marks, Dictionary<string, string> values,
            IReadOnlyDictionary<int, int>? turns = null)
        {
            if (values.Count > 0) PdfEngineIntegration.ApplyFormValues(path, new(new(values), [], [], [], [], [], null));
            // Marks without an editing model the file can hold (measurements, a picture past its
            // size) go first on their page: the editable marks are the ones at its end.
            var shown = marks.Where(pair => pair.Key < Pages.Count && pair.Value.Any(item => PdfEngineBurn.Takes(item, true)))
                .ToDictionary(pair => pair.Key, pair => pair.Value.OrderBy(item => PdfOverlayAnnotations.BatchFits([item]) ? 1 : 0).ToList());
            if (shown.Count == 0) return 0;
            var before = PdfCommentReader.ReadPageAnnotationCounts(PdfDocument.Open(File.ReadAllBytes(path)));
            int Turn(int page) => (Pages[page].Rotation + (turns?.GetValueOrDefault(page) ?? 0)) % 360;
            var dims = shown.Keys.ToDictionary(page => page, page =>
            {
                var size = Canvas(Pages[page], turns?.GetValueOrDefault(page) ?? 0);
                return ((int)Math.Round(size.Width), (int)Math.Round(size.Height));
            });
            int skipped = PdfEngineBurn.Burn(path, shown, dims, null, null, turns, marks: true, keepForms: true, keepLayers: true);
            byte[] bytes = File.ReadAllBytes(path);
            var added = PdfCommentReader.Read(PdfDocument.Open(bytes), true, []).Where(comment => comment.AnnotationIndex >= before[comment.PageIndex])
                .ToLookup(comment => comment.PageIndex);
            OverlayWriteRecord[] records = [.. shown.SelectMany(pair => pair.Value.Where(item => PdfEngineBurn.Takes(item, true) && !PdfEngineBurn.Area(item).IsEmpty)
                .Zip(added[pair.Key], (item, comment) => new OverlayWriteRecord(item, dims[pair.Key].Item1, dims[pair.Key].Item2, Turn(pair.Key),
                    comment.AnnotationIndex, comment.ObjectNumber ?? 0)))];
            if (records.Length > 0) AtomicFileOutput.Write(path, PdfOverlayAnnotations.AttachAll(bytes, records));
            return skipped;
        }

        /// <summary>
        /// Takes the editable markup a file carries (saved here, or carried through an edit) out of
        /// it: the marks come back into each page's canvas and the rest of the file is what the
        /// tab shows. After an edit (<paramref name="carried"/>) the markup is what came back;
        /// otherwise what comes back joins the markup here (pages put in from a file with its own).
        /// </summary>
        private string LiftMarkup(string path, bool carried)
        {
            _redactionMarks = null;
            _words.Clear();
            _widgets.Clear();
            (_fieldValues, _fieldLimits) = (null, null);
            var tail = PdfOverlayAnnotations.TakeEditableTail(File.ReadAllBytes(path));
            if (carried) (Annotations, FormValues) = ([], []);
            if (tail.Records.Count == 0) return path;
            string stripped = App.MakeTempFile("open");
            AtomicFileOutput.Write(stripped, tail.Bytes);
            var pages = PdfPageInformation.Read(PdfDocument.Open(tail.Bytes));
            foreach (var record in tail.Records)
            {
                var item = record.Annotation;
                var size = Canvas(pages[item.PageIndex], 0);
                AnnotationScale.Remap(item, record.RenderWidth, record.RenderHeight, (int)Math.Round(size.Width), (int)Math.Round(size.Height));
                Markup(item.PageIndex).Add(item);
            }
            return stripped;
        }
    }
}
