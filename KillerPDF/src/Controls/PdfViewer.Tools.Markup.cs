using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using KillerPDF.Services;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Editing;

namespace KillerPDF.Controls;

/// <summary>
/// The tools that make marks: text boxes, the text markups (highlight, underline, strikethrough,
/// squiggly), ink, lines and shapes, measurements and their scale, the crop box, redaction marks,
/// and find and replace.
/// </summary>
internal sealed partial class PdfViewer
{
    private static readonly TextEnterModeStore EnterMode =
        new(() => ThemeManager.GetSetting(TextEnterKeys.SettingKey) ?? "", value => ThemeManager.SetSetting(TextEnterKeys.SettingKey, value));

    /// <summary>The look of the next text box.</summary>
    private readonly TextAnnotation _textStyle = new();
    private readonly List<Point> _points = [];
    private TextEdit? _text;
    private MeasurementKind _measureKind;
    private string _measureUnit = MeasurementUnits.DefaultUnitId(MeasurementUnits.RegionIsMetric());
    private MeasureScaleDialog.DialogState? _scaleState;
    private bool _calibrating;
    private int _pointsPage;
    private (int Page, Rect Box)? _crop;
    private bool _ellipse;
    private Color? _shapeFill;
    private bool _erasing;

    /// <summary>The eraser's radius, in canvas points.</summary>
    private const double EraserRadius = 8;

    /// <summary>The open text box: its page, where its text starts in the page's canvas (the mark's position), and the mark it edits.</summary>
    private sealed record TextEdit(int Page, Point At, TextBox Box, TextAnnotation? Editing);

    /// <summary>
    /// Opens a text box at a point, or over the text box it edits. A click on a fill-in line
    /// ("_____") puts the box on that line, as wide as it.
    /// </summary>
    private void OpenText(DocumentSession session, int page, Point point, TextAnnotation? editing)
    {
        var style = editing ?? _textStyle;
        var at = editing?.Position ?? point;
        double width = editing?.Width ?? 200;
        if (editing is null && TextEntryPlaceholder.FindNearest(session.Words(page).Select(word => new TextEntryPlaceholder.Candidate(word.Text, word.Bounds)), point) is { } blank)
            (at, width) = (new Point(blank.X, blank.Bottom - style.FontSize * 1.3), blank.Width);
        var box = new TextBox
        {
            Text = editing?.Content ?? "", Width = width, MinHeight = style.FontSize * 1.3, AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(1),
        };
        box.SetResourceReference(BorderBrushProperty, "PrimaryBrush");
        box.SetBinding(Control.PaddingProperty, new MultiBinding
        {
            Converter = new TextCapCentering.PaddingConverter(0, 0),
            Bindings = { new Binding(nameof(FontSize)) { Source = box }, new Binding(nameof(FontFamily)) { Source = box } },
        });
        StyleBox(box, style);
        box.PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) CancelText();
            else if (TextEnterKeys.Decide(e.Key, Keyboard.Modifiers, EnterMode.EnterCommits) == TextEnterAction.Commit) CommitText();
            else return;
            e.Handled = true;
        };
        box.LostKeyboardFocus += (_, e) =>
        {
            if (!TextEnterKeys.FocusMoveLeavesEdit(InOptionsBar(e.NewFocus as DependencyObject), false, false, false)) return;
            // Applied once the focus settles, unless the box was applied or replaced meanwhile.
            Dispatcher.BeginInvoke(() =>
            {
                if (_text is { } open && TextEnterKeys.LateCommitStillApplies(open.Box, box)) CommitText();
            });
        };
        _text = new(page, at, box, editing);
        RepaintMarks();
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, () => box.Focus());
    }

    private static void StyleBox(TextBox box, TextAnnotation style)
    {
        box.FontFamily = new FontFamily(style.FontName);
        box.FontSize = style.FontSize;
        box.FontWeight = style.Bold ? FontWeights.Bold : FontWeights.Normal;
        box.FontStyle = style.Italic ? FontStyles.Italic : FontStyles.Normal;
        box.Foreground = new SolidColorBrush(style.GetColor());
        box.Background = style.HasFill ? new SolidColorBrush(style.GetFill()) : new SolidColorBrush(Color.FromArgb(40, 255, 255, 255));
    }

    /// <summary>Whether an element sits in a tool options bar (or one of its popups).</summary>
    private static bool InOptionsBar(DependencyObject? element)
    {
        for (var current = element; current is not null;
             current = (current is Visual ? VisualTreeHelper.GetParent(current) : null) ?? LogicalTreeHelper.GetParent(current))
            if (current is ToolOptionsBar) return true;
        return false;
    }

    /// <summary>Applies the open text box: its text becomes a text box mark (or the mark it edits
    /// changes); an emptied box removes the mark it edited.</summary>
    private void CommitText()
    {
        if (_text is not { } open || Active is not { } session) return;
        _text = null;
        (open.Box.Parent as Panel)?.Children.Remove(open.Box);
        string content = open.Box.Text;
        if (!TextEnterKeys.CommitsOnLeave(content.Length > 0, false, false) && open.Editing is null)
        {
            RepaintMarks();
            return;
        }
        MarkupChanging?.Invoke(session);
        if (content.Length == 0) session.Markup(open.Page).Remove(open.Editing!);
        else
        {
            var text = open.Editing ?? Styled(new TextAnnotation { PageIndex = open.Page, Position = open.At });
            if (open.Editing is null) session.Markup(open.Page).Add(text);
            text.Content = content;
            text.Width = Math.Max(1, open.Box.ActualWidth);
            text.Height = Math.Max(1, open.Box.ActualHeight);
        }
        session.Dirty = true;
        MarkupChanged();
    }

    /// <summary>Applies the open text box and field editor, for a command run while one of them has the keyboard.</summary>
    internal void CommitEdits()
    {
        CommitText();
        CloseField();
    }

    private void CancelText()
    {
        if (_text is not { } open) return;
        _text = null;
        (open.Box.Parent as Panel)?.Children.Remove(open.Box);
        RepaintMarks();
    }

    /// <summary>A new text box in the look the options bar set.</summary>
    private TextAnnotation Styled(TextAnnotation text)
    {
        (text.FontName, text.FontSize, text.Bold, text.Italic, text.HasFill) = (_textStyle.FontName, _textStyle.FontSize, _textStyle.Bold, _textStyle.Italic, _textStyle.HasFill);
        (text.LetterSpacing, text.BlurRadius) = (_textStyle.LetterSpacing, _textStyle.BlurRadius);
        (text.ColorR, text.ColorG, text.ColorB, text.ColorA) = (_textStyle.ColorR, _textStyle.ColorG, _textStyle.ColorB, _textStyle.ColorA);
        (text.FillR, text.FillG, text.FillB, text.FillA) = (_textStyle.FillR, _textStyle.FillG, _textStyle.FillB, _textStyle.FillA);
        return text;
    }

    /// <summary>
    /// Changes the text look from the options bar: the next box, the open one and the picked text
    /// boxes (one undo step for a slider's whole gesture, which <paramref name="newGesture"/> tells).
    /// </summary>
    internal void SetTextStyle(Action<TextAnnotation> change, bool newGesture = true)
    {
        change(_textStyle);
        // The text box being edited (picked too, when a double click opened it) changes once, in the undo step.
        var picked = _selected.OfType<TextAnnotation>().Append(_text?.Editing).OfType<TextAnnotation>().Distinct().ToList();
        if (picked.Count > 0 && Active is { } session)
        {
            if (newGesture) MarkupChanging?.Invoke(session);
            picked.ForEach(change);
            session.Dirty = true;
            MarkupChanged();
        }
        if (_text is { } open) StyleBox(open.Box, open.Editing ?? _textStyle);
    }

    /// <summary>
    /// A text markup from a press to a release. A click marks the line of words around it
    /// (TextLineGathering); a drag over text marks the words it crosses, one mark a line; a drag
    /// off text draws a box where the tool allows it.
    /// </summary>
    private void MarkText(DocumentSession session, int page, Point start, Point end, EditTool tool)
    {
        var words = session.Words(page);
        var band = new Rect(start, end);
        bool follows = TextMarkupToolPolicy.FollowsText(tool);
        List<Rect> boxes;
        if ((end - start).Length < 3)
            boxes = follows && TextLineGathering.Gather(words, start) is { Count: > 0 } line ? [Union(line.Select(i => words[i].Bounds))] : [];
        else
        {
            var crossed = words.Where(word => word.Bounds.IntersectsWith(band)).ToList();
            boxes = follows && crossed.Count > 0
                ? [.. TextReplacePlanner.GroupLines([.. crossed.Select(word => new ReplaceWord(word.Text, word.Bounds))]).Select(line => Union(line.Select(i => crossed[i].Bounds)))]
                : !follows || TextMarkupToolPolicy.DrawsBoxOffText(tool) ? [band] : [];
        }
        AddMarks(session, page, [.. boxes.Where(box => box.Width > 0 && box.Height > 0).Select(box => Markup(box, tool))]);
    }

    /// <summary>The reading selection, marked with the tool just chosen.</summary>
    private void MarkSelection(EditTool tool)
    {
        if (Active is not { } session || _selection is not { } selection) return;
        var marks = new List<HighlightAnnotation>();
        for (int page = selection.StartPage; page <= selection.EndPage; page++)
        {
            var chars = session.Text(page).Runs.Chars;
            int first = page == selection.StartPage ? selection.StartCaret : 0, last = page == selection.EndPage ? selection.EndCaret : chars.Count;
            var info = session.Pages[page];
            var canvas = session.Canvas(page);
            var glyphs = chars.Take(Math.Min(last, chars.Count)).Skip(first).Select(glyph => RedactionGeometry.PageToCanvas(glyph.Left, glyph.Bottom, glyph.Right, glyph.Top,
                info.Width, info.Height, canvas.Width, canvas.Height, info.Rotation)).ToList();
            var picked = session.Words(page).Where(word => glyphs.Any(glyph => word.Bounds.Contains(new Point(glyph.X + glyph.Width / 2, glyph.Y + glyph.Height / 2)))).ToList();
            foreach (var line in TextReplacePlanner.GroupLines([.. picked.Select(word => new ReplaceWord(word.Text, word.Bounds))]))
                marks.Add(Markup(Union(line.Select(i => picked[i].Bounds)), tool, page));
        }
        // A selection over several pages is marked as one undoable change.
        if (marks.Count > 0) Change(session, () => marks.ForEach(mark => session.Markup(mark.PageIndex).Add(mark)));
    }

    private HighlightAnnotation Markup(Rect box, EditTool tool, int page = 0)
    {
        var color = ToolColor();
        return new HighlightAnnotation
        {
            PageIndex = page, Bounds = box,
            Style = tool switch
            {
                EditTool.Underline => HighlightStyle.Underline,
                EditTool.Strikethrough => HighlightStyle.Strikethrough,
                EditTool.Squiggly => HighlightStyle.Squiggly,
                _ => HighlightStyle.Highlight,
            },
            ColorR = color.R, ColorG = color.G, ColorB = color.B, ColorA = color.A,
        };
    }

    private static Rect Union(IEnumerable<Rect> boxes) => boxes.Aggregate(Rect.Empty, Rect.Union);

    /// <summary>The highlight tool's eraser: a stroke taken out of each highlight it reaches, as
    /// one undoable change.</summary>
    private void Erase(DocumentSession session, int page, List<Point> stroke)
    {
        var reach = Rect.Inflate(Union(stroke.Select(point => new Rect(point, point))), EraserRadius, EraserRadius);
        var reached = session.Markup(page).OfType<HighlightAnnotation>()
            .Where(highlight => highlight is not CoverAnnotation && highlight.Style == HighlightStyle.Highlight && highlight.Bounds.IntersectsWith(reach)).ToList();
        if (reached.Count > 0)
            Change(session, () => reached.ForEach(highlight => (highlight.Erases ??= []).Add(new HighlightErase { Radius = EraserRadius, Points = [.. stroke] })));
    }

    /// <summary>Ink from the draw tool, or a line or shape (square ends, filled when the bar says so).</summary>
    private void AddInk(DocumentSession session, int page, List<Point> points, bool shape)
    {
        var color = ToolColor();
        var fill = shape ? _shapeFill : null;
        AddMarks(session, page,
        [
            new InkAnnotation
            {
                Points = points, StrokeWidth = Look.Width, SquareEnds = _tool != EditTool.Draw, HasFill = fill is not null,
                ColorR = color.R, ColorG = color.G, ColorB = color.B, ColorA = color.A,
                FillR = fill?.R ?? 0, FillG = fill?.G ?? 0, FillB = fill?.B ?? 0, FillA = fill?.A ?? 255,
            },
        ]);
    }

    /// <summary>A rectangle or an ellipse in a box, as a closed outline.</summary>
    private List<Point> ShapePoints(Rect box) => _ellipse
        ? [.. Enumerable.Range(0, 65).Select(i => new Point(box.X + box.Width / 2 * (1 + Math.Cos(i * Math.PI / 32)), box.Y + box.Height / 2 * (1 + Math.Sin(i * Math.PI / 32))))]
        : [box.TopLeft, box.TopRight, box.BottomRight, box.BottomLeft, box.TopLeft];

    /// <summary>A point of a perimeter, area or angle; a double click (or the third point of an
    /// angle) finishes it.</summary>
    private void AddMeasurePoint(DocumentSession session, int page, Point point, bool finish)
    {
        if (_points.Count > 0 && page != _pointsPage) _points.Clear();
        _pointsPage = page;
        if (!finish) _points.Add(point);
        if (finish || _measureKind == MeasurementKind.Angle && _points.Count == 3) FinishMeasure(session, page, [.. _points]);
        RepaintMarks();
    }

    /// <summary>
    /// A measurement from its points, at the page's scale (or the actual size in the chosen
    /// unit). While calibrating, a drawn distance is the known line the scale dialog asks for.
    /// </summary>
    private void FinishMeasure(DocumentSession session, int page, List<Point> points)
    {
        _points.Clear();
        if (_calibrating && points.Count == 2)
        {
            _calibrating = false;
            var info = session.Pages[page];
            var canvas = session.Canvas(page);
            ShowScale(MeasurementCalculator.Calculate(info.Width, info.Height, info.Rotation, canvas.Width, canvas.Height,
                points[1].X - points[0].X, points[1].Y - points[0].Y).Points);
            return;
        }
        var kind = _measureKind;
        var scale = session.Scales.GetValueOrDefault(page);
        var measurement = new MeasurementAnnotation
        {
            Kind = kind, Points = points, Closed = kind == MeasurementKind.Area, StrokeWidth = Look.Width, LabelSize = 12,
            UnitsPerPoint = scale?.UnitsPerPoint ?? MeasurementUnits.ActualSizeUnitsPerPoint(_measureUnit),
            Unit = scale?.UnitSymbol ?? _measureUnit, Precision = scale?.Precision ?? MeasurementUnits.DefaultPrecision(_measureUnit),
            ScaleName = scale?.Label ?? MeasurementUnits.ActualSizeText(_measureUnit),
        };
        measurement.SetColor(ToolColor());
        if (!MeasurementGeometry.IsUsable(measurement)) return;
        measurement.LabelCenter = MeasurementGeometry.AutoLabelCenter(measurement);
        AddMarks(session, page, [measurement]);
    }

    /// <summary>
    /// The measuring scale of the current page (or every page): a ratio, or a known length along a
    /// line drawn for it. Measurements drawn with the old scale take the new one when asked.
    /// </summary>
    internal void ShowScale(double? linePoints = null)
    {
        if (Active is not { } session || Window.GetWindow(this) is not { } owner) return;
        int page = session.Page;
        var measurements = session.Annotations.Values.SelectMany(items => items.OfType<MeasurementAnnotation>()).ToList();
        var dialog = new MeasureScaleDialog(owner, session.Scales.GetValueOrDefault(page), _measureUnit, linePoints, _scaleState,
            measurements.Count(item => item.PageIndex == page), measurements.Count);
        bool done = dialog.ShowDialog() == true;
        _scaleState = dialog.State;
        if (dialog.RequestCalibration)
        {
            _measureKind = MeasurementKind.Distance;
            ChooseTool(EditTool.Measure);
            _calibrating = true;
            return;
        }
        if (!done) return;
        int[] pages = dialog.AllPages ? [.. Enumerable.Range(0, session.Pages.Count)] : [page];
        MarkupChanging?.Invoke(session);
        foreach (int each in pages)
        {
            if (dialog.Profile is { } profile) session.Scales[each] = profile;
            else session.Scales.Remove(each);
        }
        if (dialog.UpdateExisting)
            foreach (var measurement in measurements.Where(item => pages.Contains(item.PageIndex)))
            {
                var profile = dialog.Profile;
                measurement.UnitsPerPoint = profile?.UnitsPerPoint ?? MeasurementUnits.ActualSizeUnitsPerPoint(measurement.Unit);
                (measurement.Unit, measurement.Precision) = (profile?.UnitSymbol ?? measurement.Unit, profile?.Precision ?? measurement.Precision);
                measurement.ScaleName = profile?.Label ?? MeasurementUnits.ActualSizeText(measurement.Unit);
            }
        session.Dirty = true;
        MarkupChanged();
    }

    /// <summary>
    /// Sets the crop box of the pages the options bar names (all, a range, or the page the box was
    /// drawn on) to the drawn box, scaled to each page's size.
    /// </summary>
    internal void ApplyCrop(bool all, string range)
    {
        if (Active is not { } session || _crop is not { } crop) return;
        var reference = session.Pages[crop.Page];
        var canvas = session.Canvas(crop.Page);
        if (CropMath.SelectPages(all, range, session.Pages.Count, CropMath.BoxPage(crop.Page, session.Page)) is not { Length: > 0 } pages) return;
        var boxes = pages.Select(page => (page, Box: CropMath.ToCropBox(crop.Box, reference.Width, reference.Height, canvas.Width, canvas.Height,
            reference.Rotation, session.Pages[page].Left, session.Pages[page].Bottom, session.Pages[page].Width, session.Pages[page].Height))).ToList();
        // A page's canvas starts at its visible box's corner, so its marks move back by where the new box's corner shows.
        var shifts = boxes.ToDictionary(box => box.page, box =>
        {
            var (info, size, (x, y, w, h)) = (session.Pages[box.page], session.Canvas(box.page), box.Box);
            return -(Vector)RedactionGeometry.PageToCanvas(x - info.Left, y - info.Bottom, x + w - info.Left, y + h - info.Bottom,
                info.Width, info.Height, size.Width, size.Height, info.Rotation).TopLeft;
        });
        _crop = null;
        EditFile?.Invoke(path =>
        {
            var editor = new PdfIncrementalPageEditor(PdfDocument.Open(File.ReadAllBytes(path)));
            foreach (var (page, (x, y, w, h)) in boxes) editor.SetCropBox(page, x, y, x + w, y + h);
            AtomicFileOutput.Write(path, editor.Build());
            session.MoveMarkup(item => (item.PageIndex, shifts.GetValueOrDefault(item.PageIndex)));
        });
    }

    /// <summary>Adds a redaction mark over a drawn box, with the document's other marks kept.</summary>
    private void MarkForRedaction(DocumentSession session, int page, Rect box)
    {
        var info = session.Pages[page];
        var canvas = session.Canvas(page);
        var (left, bottom, right, top) = RedactionGeometry.CanvasToPage(box, info.Width, info.Height, canvas.Width, canvas.Height, info.Rotation);
        var marks = session.RedactionMarks.Select(mark => new RedactionMark(mark.PageIndex, mark.Left, mark.Bottom, mark.Right, mark.Top, mark.OverlayText,
            mark.FillColor is { } fill ? Color.FromRgb((byte)Math.Round(fill.Red * 255), (byte)Math.Round(fill.Green * 255), (byte)Math.Round(fill.Blue * 255)) : null,
            mark.AnnotationFlags)).Append(new RedactionMark(page, left, bottom, right, top, null, null, 4)).ToList();
        EditFile?.Invoke(path => RedactionPageEdit.Apply(path, new RedactionMarkSnapshot(marks, null, null), _ => { }));
    }

    /// <summary>Takes every redaction mark off the document.</summary>
    internal void ClearRedactionMarks() => EditFile?.Invoke(path => PdfEngineIntegration.WriteRedactionMarks(path, []));

    /// <summary>
    /// Replaces text on every page: each line holding a match (TextReplacePlanner) gets a cover
    /// over the line and a text box with the new line, as one linked pair (ReplacementLayers).
    /// Returns the lines replaced.
    /// </summary>
    internal int ReplaceText(string find, string replace, bool matchCase, bool wholeWord)
    {
        if (Active is not { } session || !session.Access.MayModify) return 0;
        var planned = Enumerable.Range(0, session.Pages.Count).SelectMany(page => TextReplacePlanner.Plan(
            [.. session.Words(page).Select(word => new ReplaceWord(word.Text, word.Bounds))], find, replace, matchCase, wholeWord)
            .Select(line => (Page: page, Line: line))).ToList();
        if (planned.Count == 0) return 0;
        MarkupChanging?.Invoke(session);
        foreach (var (page, line) in planned)
        {
            string pair = Guid.NewGuid().ToString("N");
            double size = Math.Max(4, line.Bounds.Height / 1.15);
            var text = Styled(new TextAnnotation
            {
                PageIndex = page, Position = line.Bounds.TopLeft, Content = line.NewText, PairId = pair, PairLinked = true,
                Width = line.Bounds.Width * Math.Max(1, (double)line.NewText.Length / Math.Max(1, line.OriginalText.Length)) + size,
                Height = line.Bounds.Height * 1.5,
            });
            text.FontSize = size;
            session.Markup(page).AddRange([new CoverAnnotation { PageIndex = page, Bounds = Rect.Inflate(line.Bounds, 1, 1), PairId = pair, PairLinked = true }, text]);
        }
        session.Dirty = true;
        MarkupChanged();
        return planned.Count;
    }

    /// <summary>After the markup changed: the tab shows it changed, the pages show the marks.</summary>
    private void MarkupChanged()
    {
        RebuildTabs();
        RepaintMarks();
        MarksChanged?.Invoke();
        StateChanged?.Invoke();
    }

    internal sealed partial class DocumentSession
    {
        private readonly Dictionary<int, List<TextLineGathering.Candidate>> _words = [];

        /// <summary>A page's words in its canvas, in reading order.</summary>
        internal List<TextLineGathering.Candidate> Words(int page)
        {
            if (_words.TryGetValue(page, out var known)) return known;
            var info = Pages[page];
            var canvas = Canvas(page);
            var words = new List<TextLineGathering.Candidate>();
            foreach (var glyphs in Text(page).Runs.Chars.GroupBy(glyph => glyph.Word))
            {
                var box = glyphs.Select(glyph => RedactionGeometry.PageToCanvas(glyph.Left, glyph.Bottom, glyph.Right, glyph.Top,
                    info.Width, info.Height, canvas.Width, canvas.Height, info.Rotation)).Aggregate(Rect.Empty, Rect.Union);
                words.Add(new(string.Concat(glyphs.Select(glyph => glyph.Value)), box, box.Height));
            }
            return _words[page] = words;
        }
    }
}
