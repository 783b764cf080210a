using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace KillerPDF.Services;

/// <summary>
/// Draws a page's visible annotations over a grid thumbnail.
/// </summary>
internal static class ThumbnailOverlay
{
    /// <summary>
    /// Returns the page bitmap itself when nothing is visible or the canvas size is zero or
    /// negative, so a caller cannot assume a new bitmap; otherwise the result is frozen and usable
    /// from any thread.
    /// </summary>
    internal static BitmapSource Compose(BitmapSource page, IReadOnlyList<PageAnnotation> items, Size canvas,
        Func<PlacedAnnotation, BitmapSource?> picture)
    {
        var visible = items.Where(ReplacementLayers.IsVisible).ToList();
        // A zero canvas size would make the scale below divide by zero, so it is rejected here.
        if (visible.Count == 0 || canvas.Width <= 0 || canvas.Height <= 0) return page;
        int width = page.PixelWidth;
        int height = page.PixelHeight;
        var visual = new DrawingVisual();
        using (DrawingContext context = visual.RenderOpen())
        {
            context.DrawImage(page, new Rect(0, 0, width, height));
            // Maps the annotations from the canvas size onto the thumbnail's pixel size.
            context.PushTransform(new ScaleTransform(width / canvas.Width, height / canvas.Height));
            foreach (PageAnnotation item in visible) Draw(context, item, picture);
            context.Pop();
        }
        // The target matches the page's pixel size at 96 DPI, so one device-independent unit is
        // one pixel and the scale above lines up.
        var bitmap = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>
    /// Annotation kinds not matched below draw nothing; the order of the cases matters where one
    /// kind derives from another.
    /// </summary>
    internal static void Draw(DrawingContext context, PageAnnotation item, Func<PlacedAnnotation, BitmapSource?> picture)
    {
        switch (item)
        {
            case HighlightAnnotation highlight:
                context.DrawGeometry(new SolidColorBrush(highlight.GetColor()), null, Shape(highlight));
                break;
            // A single point makes no line, so ink needs at least two points; one-point ink is
            // skipped.
            case InkAnnotation { Points.Count: > 1 } ink:
            {
                var geometry = new StreamGeometry();
                using (StreamGeometryContext path = geometry.Open())
                {
                    // Filled ink is closed so the fill brush covers the enclosed shape.
                    path.BeginFigure(ink.Points[0], ink.HasFill, ink.HasFill);
                    path.PolyLineTo(ink.Points.Skip(1).ToList(), true, true);
                }
                context.DrawGeometry(ink.HasFill ? new SolidColorBrush(ink.GetFillColor()) : null,
                    new Pen(new SolidColorBrush(ink.GetColor()), Math.Max(1, ink.StrokeWidth))
                    {
                        StartLineCap = ink.SquareEnds ? PenLineCap.Square : PenLineCap.Round,
                        EndLineCap = ink.SquareEnds ? PenLineCap.Square : PenLineCap.Round,
                        LineJoin = ink.SquareEnds ? PenLineJoin.Miter : PenLineJoin.Round,
                        MiterLimit = 8,
                    }, geometry);
                break;
            }
            // Measurements hidden on screen are also left off the thumbnail.
            case MeasurementAnnotation { IsVisibleOnScreen: true, Points.Count: > 1 } measurement:
            {
                var pen = new Pen(new SolidColorBrush(measurement.GetColor()), Math.Max(1, measurement.StrokeWidth));
                for (int index = 1; index < measurement.Points.Count; index++)
                    context.DrawLine(pen, measurement.Points[index - 1], measurement.Points[index]);
                // A closed measurement adds the segment from the last point back to the first.
                if (measurement.Closed) context.DrawLine(pen, measurement.Points[^1], measurement.Points[0]);
                break;
            }
            case TextAnnotation text:
                DrawText(context, text);
                break;
            case PlacedAnnotation placed:
            {
                // The footprint is the source size times the scale, anchored at the annotation's
                // position.
                var bounds = new Rect(placed.Position, new Size(placed.SourceWidth * placed.Scale,
                    placed.SourceHeight * placed.Scale));
                BitmapSource? raster = picture(placed);
                if (raster != null) context.DrawImage(raster, bounds);
                else if (item is SignatureAnnotation { Strokes: { Count: > 0 } strokes } signature)
                {
                    // A signature without an image: draw its ink directly so it is not invisible.
                    var pen = new Pen(Brushes.Black, Math.Max(1, signature.StrokeWidth * signature.Scale));
                    foreach (List<Point> path in strokes)
                        for (int index = 1; index < path.Count; index++)
                            context.DrawLine(pen, Place(path[index - 1], signature), Place(path[index], signature));
                }
                break;
            }
        }
    }

    /// <summary>The area a highlight paints, less the eraser strokes taken out of it (round ended,
    /// as wide as twice their radius).</summary>
    internal static Geometry Shape(HighlightAnnotation highlight)
    {
        Geometry shape = new RectangleGeometry(highlight.DrawRect());
        foreach (var erase in highlight.Erases ?? [])
        {
            if (erase.Points.Count == 0) continue;
            var stroke = new PathGeometry([new PathFigure(erase.Points[0], [new PolyLineSegment(erase.Points.Skip(1).DefaultIfEmpty(erase.Points[0]), true)], false)]);
            var pen = new Pen(Brushes.Black, 2 * erase.Radius) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round, LineJoin = PenLineJoin.Round };
            shape = Geometry.Combine(shape, stroke.GetWidenedPathGeometry(pen), GeometryCombineMode.Exclude, null);
        }
        return shape;
    }

    /// <summary>A point stored in an annotation's own frame, in page (canvas-pixel) coordinates.</summary>
    private static Point Place(Point source, PlacedAnnotation placed)
        => new(placed.Position.X + source.X * placed.Scale, placed.Position.Y + source.Y * placed.Scale);

    /// <summary>
    /// Where a text box's text is set and at what share of its opacity. Neither a drawing context
    /// nor a PDF page blurs, so blurred text is set nine times, at its place and around a ring of
    /// the blur radius, each copy faint: the copies overlap fully inside the glyphs and thin out
    /// at their edges, as a blur does.
    /// </summary>
    internal static IEnumerable<(Vector Offset, double Share)> BlurTaps(double radius) => radius <= 0 ? [(default, 1)]
        : [(default, 0.25), .. Enumerable.Range(0, 8).Select(i => (new Vector(radius * Math.Cos(i * Math.PI / 4), radius * Math.Sin(i * Math.PI / 4)), 0.25))];

    /// <summary>
    /// Rotation turns around the centre of the footprint, while the text frame uses the text's own
    /// width and height centred on that point. Blur and letter spacing are set as the burn sets
    /// them (BlurTaps, PdfEngineBurn.Wrap).
    /// </summary>
    private static void DrawText(DrawingContext context, TextAnnotation text)
    {
        Size footprint = text.FootprintSize;
        var centre = new Point(text.Position.X + footprint.Width / 2, text.Position.Y + footprint.Height / 2);
        context.PushTransform(new RotateTransform(TextTurn.Normalize(text.Rotation), centre.X, centre.Y));
        var frame = new Rect(centre.X - text.Width / 2, centre.Y - text.Height / 2, text.Width, text.Height);
        if (text.HasFill) context.DrawRectangle(new SolidColorBrush(text.GetFill()), null, frame);
        if (!string.IsNullOrEmpty(text.Content))
        {
            var typeface = new Typeface(new FontFamily(text.FontName), text.Italic ? FontStyles.Italic : FontStyles.Normal,
                text.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
            foreach (var (offset, share) in BlurTaps(text.BlurRadius))
            {
                var brush = new SolidColorBrush(text.GetColor()) { Opacity = share };
                if (text.LetterSpacing != 0)
                {
                    DrawSpaced(context, text, typeface, brush, frame.TopLeft + offset);
                    continue;
                }
                var layout = new FormattedText(text.Content, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    typeface, Math.Max(1, text.FontSize), brush, 1)
                {
                    // Both limits are kept at one or more because a zero maximum size is not accepted.
                    MaxTextWidth = Math.Max(1, text.Width),
                    MaxTextHeight = Math.Max(1, text.Height),
                };
                context.DrawText(layout, frame.TopLeft + offset);
            }
        }
        // Pops the rotation pushed above, which keeps every push matched with one pop.
        context.Pop();
    }

    /// <summary>
    /// Text with letter spacing, which FormattedText does not set: each character on its own, the
    /// lines broken as the burn breaks them and cut off after the last that fits the box.
    /// </summary>
    private static void DrawSpaced(DrawingContext context, TextAnnotation text, Typeface typeface, Brush brush, Point at)
    {
        double size = Math.Max(1, text.FontSize), line = typeface.FontFamily.LineSpacing * size, top = 0;
        FormattedText Set(string piece) => new(piece, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, typeface, size, brush, 1);
        foreach (string row in PdfEngineBurn.Wrap(text.Content, Math.Max(1, text.Width),
            row => Set(row).WidthIncludingTrailingWhitespace + text.LetterSpacing * row.EnumerateRunes().Count()))
        {
            if (top > 0 && top + line > Math.Max(1, text.Height)) break;
            double x = 0;
            // In the order the line is shown (BidiLine), as the burn sets it: right-to-left runs reversed.
            var letters = StringInfo.GetTextElementEnumerator(BidiLine.Visual(row));
            while (letters.MoveNext())
            {
                var letter = Set(letters.GetTextElement());
                context.DrawText(letter, new Point(at.X + x, at.Y + top));
                x += letter.WidthIncludingTrailingWhitespace + text.LetterSpacing;
            }
            top += line;
        }
    }
}
