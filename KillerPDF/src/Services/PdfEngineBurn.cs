using System.Globalization;
using System.Windows;
using System.Windows.Media;
using KillerPdf.Engine.Authoring;
using KillerPdf.Engine.Documents;
using KillerPdf.Engine.Editing;
using KillerPdf.Engine.Writing;

namespace KillerPDF.Services;

internal static partial class PdfEngineBurn
{
    /// <summary>
    /// Burns the stamps and then the annotations into the file at <paramref name="path"/>, in
    /// place; the marks lie over the stamps, as the preview stacks them. With
    /// <paramref name="redact"/> the document's redaction marks are applied first, so what they
    /// cover is gone before anything is drawn. Marks are drawn as
    /// ThumbnailOverlay draws them on screen, from the canvas size <paramref name="renderDims"/>
    /// gives for their page (the page's shown size in points when it gives none) onto the page as
    /// shown, turned further by <paramref name="rotations"/>. <paramref name="marks"/> makes each
    /// mark an annotation of its own (FreeText for text, Stamp for the rest) with the same drawing
    /// as its appearance, so a renderer shows the markup as its own layer. Without
    /// <paramref name="baseColors"/> highlighter marks darken the page's colours under them
    /// (multiply), as a pen does on ink, instead of laying their own colour over them.
    /// <paramref name="onlyPage"/> limits the burn to one page; the document-level passes do not
    /// run then. Those passes also draw the form fields into their pages and flatten the layers
    /// (what is hidden goes), unless <paramref name="keepForms"/> or <paramref name="keepLayers"/>
    /// holds them back. Returns how many pictures could not be read and were left out.
    /// </summary>
    internal static int Burn(string path,
        IReadOnlyDictionary<int, List<PageAnnotation>> annotations,
        IReadOnlyDictionary<int, (int W, int H)> renderDims,
        StampSpec? stamps, int? onlyPage,
        IReadOnlyDictionary<int, int>? rotations = null,
        bool marks = false, bool baseColors = true,
        CancellationToken cancellationToken = default,
        bool redact = false, bool keepForms = false, bool keepLayers = false)
    {
        byte[] source = File.ReadAllBytes(path), bytes = source;
        if (redact && onlyPage is null)
        {
            // Every mark is applied; a page whose covered content cannot be cut out is rasterised.
            var marked = PdfDocument.Open(bytes);
            PdfRedactionRegion[] regions = [.. PdfRedactionMarkReader.Read(marked).Select(mark => new PdfRedactionRegion(mark.PageIndex, mark.Bounds))];
            if (regions.Length > 0)
                bytes = PdfContentRedaction.Apply(marked, regions, PdfContentRedaction.FindRasterPages(marked, regions));
        }
        if (onlyPage is null && !(keepForms && keepLayers))
            bytes = PdfSanitizer.Apply(PdfDocument.Open(bytes), flattenForms: !keepForms, removeLayers: !keepLayers);
        if (stamps is not null)
            bytes = Stamp(bytes, stamps, onlyPage, rotations, cancellationToken);
        var document = PdfDocument.Open(bytes);
        var pages = PdfPageInformation.Read(document);
        var fonts = new OfficeFonts();
        var units = new List<PdfEditablePageOverlayUnit>();
        var native = new List<(int Page, string Subtype, PdfContentStreamBuilder Drawing, (double, double, double, double) Area, int Turn, string? Contents)>();
        int skipped = 0;
        foreach (var (index, items) in annotations.OrderBy(pair => pair.Key))
        {
            var visible = items.Where(item => Takes(item, marks)).ToList();
            if (onlyPage is { } only && only != index || visible.Count == 0)
                continue;
            cancellationToken.ThrowIfCancellationRequested();
            var (turn, width, height) = Shown(pages[index], index, rotations);
            var (canvasWidth, canvasHeight) = renderDims.TryGetValue(index, out var dims) && dims.W > 0 && dims.H > 0 ? dims : (width, height);
            // Canvas pixels, y downward from the top-left corner, onto shown points, y upward.
            double sx = width / canvasWidth, sy = height / canvasHeight;
            PdfContentStreamBuilder Canvas() => new PdfContentStreamBuilder().Transform(sx, 0, 0, -sy, 0, height);
            var content = Canvas();
            foreach (var item in visible)
            {
                if (!marks)
                {
                    Draw(content, fonts, item, baseColors, ref skipped);
                    continue;
                }
                Rect area = Area(item);
                if (area.IsEmpty)
                    continue;
                if (ValueLabel(fonts, item) is { } label)
                    area.Union(label.Box);
                // A distance's end ticks reach past its pen width.
                foreach (var (start, end) in item is MeasurementAnnotation measurement ? MeasurementGeometry.DistanceTicks(measurement, 1) : [])
                    area.Union(new Rect(start, end));
                // A hidden replacement half draws nothing and says nothing.
                bool shows = ReplacementLayers.IsVisible(item);
                native.Add((index, item is TextAnnotation ? "FreeText" : "Stamp", shows ? Draw(Canvas(), fonts, item, baseColors, ref skipped) : Canvas(),
                    (area.Left * sx, height - area.Bottom * sy, area.Right * sx, height - area.Top * sy), turn,
                    item is TextAnnotation text ? shows ? text.Content : "" : null));
            }
            if (!marks)
                units.Add(new(index, pages[index].Width, pages[index].Height, content, [], "Markup", turn));
        }
        if (units.Count > 0)
            bytes = PdfEditablePageOverlayEditor.AppendMany(document, [.. units]);
        if (native.Count > 0)
        {
            var editor = new PdfIncrementalAnnotationEditor(PdfDocument.Open(bytes));
            foreach (var (page, subtype, drawing, (left, bottom, right, top), turn, contents) in native)
                editor.AddAnnotation(page, subtype, drawing, left, bottom, right, top, turn, contents);
            bytes = editor.Build();
        }
        if (!ReferenceEquals(bytes, source))
            AtomicFileOutput.Write(path, bytes, cancellationToken);
        return skipped;
    }

    /// <summary>Draws one mark in canvas space; kinds ThumbnailOverlay does not draw are left out here too, and a picture that does not decode is counted in <paramref name="skipped"/>.</summary>
    private static PdfContentStreamBuilder Draw(PdfContentStreamBuilder content, OfficeFonts fonts, PageAnnotation item, bool baseColors, ref int skipped)
    {
        content.SaveState();
        switch (item)
        {
            case HighlightAnnotation highlight:
                content.SetOpacity(highlight.ColorA / 255.0, 1, !baseColors && PdfBurn.IsHighlighterMark(highlight))
                    .SetFillRgb(highlight.ColorR / 255.0, highlight.ColorG / 255.0, highlight.ColorB / 255.0);
                // The painted area as the screen draws it: the box less what the eraser took out.
                foreach (var figure in ThumbnailOverlay.Shape(highlight).GetFlattenedPathGeometry().Figures)
                {
                    Path(content, [figure.StartPoint, .. figure.Segments.SelectMany(segment => segment switch
                    {
                        PolyLineSegment line => line.Points,
                        LineSegment line => [line.Point],
                        _ => [],
                    })]);
                    content.ClosePath();
                }
                content.FillEvenOdd();
                break;
            case InkAnnotation { Points.Count: > 1 } ink:
                content.SetOpacity(ink.FillA / 255.0, ink.ColorA / 255.0).SetLineWidth(Math.Max(1, ink.StrokeWidth))
                    .SetLineCap(ink.SquareEnds ? 2 : 1).SetLineJoin(ink.SquareEnds ? 0 : 1)
                    .SetStrokeRgb(ink.ColorR / 255.0, ink.ColorG / 255.0, ink.ColorB / 255.0)
                    .SetFillRgb(ink.FillR / 255.0, ink.FillG / 255.0, ink.FillB / 255.0);
                Path(content, ink.Points);
                if (ink.HasFill) content.ClosePath().FillStroke();
                else content.Stroke();
                break;
            case MeasurementAnnotation { IsVisibleOnScreen: true, Points.Count: > 1 } measurement:
                content.SetOpacity(1, measurement.ColorA / 255.0).SetLineWidth(Math.Max(1, measurement.StrokeWidth))
                    .SetStrokeRgb(measurement.ColorR / 255.0, measurement.ColorG / 255.0, measurement.ColorB / 255.0);
                Path(content, measurement.Points);
                if (measurement.Closed) content.ClosePath();
                // Its value as the viewer shows it (PdfViewer.DrawLabel): a distance's end ticks, the
                // label on a pale box.
                foreach (var (start, end) in MeasurementGeometry.DistanceTicks(measurement, 1))
                    Path(content, [start, end]);
                content.Stroke();
                if (ValueLabel(fonts, measurement) is (var label, var style, var box))
                {
                    var metrics = fonts.Metrics(fonts.Primary(style));
                    double width = fonts.Measure(label, style), line = metrics.LineHeight * style.Size;
                    content.SetOpacity(220 / 255.0, 1).SetFillRgb(1, 1, 1).Rectangle(box.X, box.Y, box.Width, box.Height).Fill()
                        .SetOpacity(measurement.ColorA / 255.0, 1).SetFillRgb(measurement.ColorR / 255.0, measurement.ColorG / 255.0, measurement.ColorB / 255.0)
                        .Transform(1, 0, 0, -1, box.X + (box.Width - width) / 2, box.Y + (box.Height - line) / 2);
                    ShowLine(content, fonts, style, label, 0, -metrics.Ascent * style.Size);
                }
                break;
            case TextAnnotation text:
                DrawText(content, fonts, text);
                break;
            case PlacedAnnotation placed:
                var bounds = new Rect(placed.Position, new Size(placed.SourceWidth * placed.Scale, placed.SourceHeight * placed.Scale));
                string? data = placed is ImageAnnotation image ? image.ImageData : ((SignatureAnnotation)placed).ImageData;
                if (!string.IsNullOrEmpty(data) && OfficeImages.Decode(Convert.FromBase64String(data)) is { } picture)
                {
                    // The picture keeps its pixels unturned; the turn is the image's, about the
                    // centre of its footprint.
                    int turn = TextTurn.Normalize((placed as ImageAnnotation)?.Rotation ?? 0);
                    Size upright = TextTurn.Footprint(turn, bounds.Width, bounds.Height);
                    var matrix = Matrix.Identity;
                    matrix.Translate(-upright.Width / 2, -upright.Height / 2);
                    matrix.Rotate(turn);
                    matrix.Translate(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
                    content.Transform(matrix.M11, matrix.M12, matrix.M21, matrix.M22, matrix.OffsetX, matrix.OffsetY)
                        .DrawImage(picture, 0, upright.Height, upright.Width, -upright.Height);
                }
                else if (placed is SignatureAnnotation { Strokes.Count: > 0 } signature)
                {
                    // A signature without an image: its ink, as on screen.
                    content.SetLineWidth(Math.Max(1, signature.StrokeWidth * signature.Scale)).SetLineCap(1).SetLineJoin(1).SetStrokeRgb(0, 0, 0);
                    foreach (var stroke in signature.Strokes.Where(stroke => stroke.Count > 1))
                        Path(content, stroke.Select(point => new Point(placed.Position.X + point.X * placed.Scale, placed.Position.Y + point.Y * placed.Scale)).ToList());
                    content.Stroke();
                }
                else if (!string.IsNullOrEmpty(data))
                    skipped++;
                break;
        }
        return content.RestoreState();
    }

    /// <summary>
    /// Whether the burn takes a mark: a shown one and, with <paramref name="marks"/>, a hidden
    /// replacement half too, as an annotation that draws nothing, so the saved file keeps it to be
    /// shown again.
    /// </summary>
    internal static bool Takes(PageAnnotation item, bool marks) =>
        ReplacementLayers.IsVisible(item) || marks && ReplacementLayers.ShowsWhenHidden(item);

    /// <summary>
    /// A measurement's value label as the viewer sets it (PdfViewer.DrawLabel): its text, face and
    /// box in canvas space; null for a mark that shows none.
    /// </summary>
    private static (string Text, OfficeRunStyle Style, Rect Box)? ValueLabel(OfficeFonts fonts, PageAnnotation item)
    {
        if (item is not MeasurementAnnotation { IsVisibleOnScreen: true } measurement || !MeasurementGeometry.IsUsable(measurement))
            return null;
        string text = MeasurementGeometry.Label(measurement, 1, CultureInfo.CurrentCulture);
        var style = new OfficeRunStyle("Segoe UI", Math.Max(1, measurement.LabelSize), true, false);
        return (text, style, MeasurementGeometry.LabelBox(measurement.LabelCenter ?? MeasurementGeometry.AutoLabelCenter(measurement),
            fonts.Measure(text, style), measurement.LabelSize));
    }

    /// <summary>
    /// The text box as ThumbnailOverlay sets it: turned about the centre of its footprint, filled
    /// when asked, the text wrapped to the box width from its top-left corner, spaced by its
    /// letter spacing and cut off after the last line that fits its height (the first line always
    /// shows); blurred text is set once for each of ThumbnailOverlay.BlurTaps.
    /// </summary>
    private static void DrawText(PdfContentStreamBuilder content, OfficeFonts fonts, TextAnnotation text)
    {
        Size footprint = text.FootprintSize;
        var centre = new Point(text.Position.X + footprint.Width / 2, text.Position.Y + footprint.Height / 2);
        var turn = new RotateTransform(TextTurn.Normalize(text.Rotation), centre.X, centre.Y).Value;
        var frame = new Rect(centre.X - text.Width / 2, centre.Y - text.Height / 2, text.Width, text.Height);
        content.Transform(turn.M11, turn.M12, turn.M21, turn.M22, turn.OffsetX, turn.OffsetY);
        if (text.HasFill)
            content.SetOpacity(text.FillA / 255.0, 1).SetFillRgb(text.FillR / 255.0, text.FillG / 255.0, text.FillB / 255.0)
                .Rectangle(frame.X, frame.Y, frame.Width, frame.Height).Fill();
        if (string.IsNullOrEmpty(text.Content))
            return;
        var style = new OfficeRunStyle(text.FontName, Math.Max(1, text.FontSize), text.Bold, text.Italic);
        var metrics = fonts.Metrics(fonts.Primary(style));
        // From here y runs upward from the frame's top-left corner, so the glyphs stand upright.
        content.SetFillRgb(text.ColorR / 255.0, text.ColorG / 255.0, text.ColorB / 255.0)
            .Transform(1, 0, 0, -1, frame.X, frame.Y).SetCharacterSpacing(text.LetterSpacing);
        double line = metrics.LineHeight * style.Size;
        foreach (var (offset, share) in ThumbnailOverlay.BlurTaps(text.BlurRadius))
        {
            content.SetOpacity(text.ColorA / 255.0 * share, 1);
            double top = 0;
            foreach (string row in Wrap(text.Content, Math.Max(1, text.Width), row => fonts.Measure(row, style) + text.LetterSpacing * row.EnumerateRunes().Count()))
            {
                if (top > 0 && top + line > Math.Max(1, text.Height))
                    break;
                ShowLine(content, fonts, style, row, offset.X, -top - offset.Y - metrics.Ascent * style.Size, text.LetterSpacing);
                top += line;
            }
        }
    }

    /// <summary>Lines broken at line ends, then after the last space that fits the width (by <paramref name="measure"/>); a word wider than the line breaks where it overflows, and a character wider than it stands alone.</summary>
    internal static IEnumerable<string> Wrap(string text, double width, Func<string, double> measure)
    {
        foreach (string paragraph in text.ReplaceLineEndings("\n").Split('\n'))
        {
            string rest = paragraph;
            // One character left has nowhere to break (LastIndexOf below would be past its end).
            while (rest.Length > 1 && measure(rest) > width)
            {
                int fit = 1;
                while (fit < rest.Length && measure(rest[..(fit + 1)]) <= width)
                    fit++;
                int space = rest.LastIndexOf(' ', fit);
                int cut = space > 0 ? space + 1 : fit;
                yield return rest[..cut].TrimEnd();
                rest = rest[cut..];
            }
            yield return rest;
        }
    }

    private static void Path(PdfContentStreamBuilder content, IReadOnlyList<Point> points)
    {
        content.MoveTo(points[0].X, points[0].Y);
        foreach (var point in points.Skip(1))
            content.LineTo(point.X, point.Y);
    }

    /// <summary>The canvas area a mark covers, its pen width included; empty for a mark that draws nothing.</summary>
    internal static Rect Area(PageAnnotation item)
    {
        static Rect Around(IEnumerable<Point> points, double pen)
        {
            var area = Rect.Empty;
            foreach (var point in points)
                area.Union(point);
            area.Inflate(pen, pen);
            return area;
        }
        return item switch
        {
            HighlightAnnotation highlight => highlight.DrawRect(),
            InkAnnotation { Points.Count: > 1 } ink => Around(ink.Points, Math.Max(1, ink.StrokeWidth)),
            MeasurementAnnotation { IsVisibleOnScreen: true, Points.Count: > 1 } measurement => Around(measurement.Points, Math.Max(1, measurement.StrokeWidth)),
            TextAnnotation text => new Rect(text.Position, text.FootprintSize),
            PlacedAnnotation placed => new Rect(placed.Position, new Size(placed.SourceWidth * placed.Scale, placed.SourceHeight * placed.Scale)),
            _ => Rect.Empty,
        };
    }
}

internal static partial class PdfBurn
{
    /// <summary>A highlighter pen's mark: the translucent highlight style, not a text markup line nor an opaque surface.</summary>
    internal static bool IsHighlighterMark(HighlightAnnotation highlight)
        => highlight.Style == HighlightStyle.Highlight && highlight is not CoverAnnotation;
}
