/*
 * Turns every page annotation with a page rotation so each note keeps its place and look on the
 * turned page. Remap folds the turn into 0 to 359 degrees, maps page-space points using oldW and
 * oldH as the page size before the turn, and dispatches on annotation type. Placed annotations
 * also have their own content turned in source space by TurnPlacedContent, which uses TurnPixels
 * for base64 images and TurnPath for path markup. Quarter turns swap width and height roles, so
 * every mapping reads the size from before the turn. Annotations are edited in place and nothing
 * is returned.
 */
using System.Windows;
using KillerPDF.ViewModels;

namespace KillerPDF.Services;

/// <summary>
/// A page rotation TURNS the authored notes. Every page annotation (text, placed,
/// highlight, ink, measurement) rides the same turn across — position, size,
/// pixels, strokes and vectors — so a turned page shows the same note turned.
/// </summary>
internal static class AnnotationRotate
{
    public static void Remap(IEnumerable<PageAnnotation> annots, int delta, double oldW, double oldH)
    {
        // C# % keeps the sign, so the extra +360 folds negative turns: -90 becomes ((-90) + 360) %
        // 360 = 270, and 450 becomes 90.
        var d = ((delta % 360) + 360) % 360;
        // Zero, including any whole multiple of 360, leaves every annotation untouched.
        if (d == 0)
        {
            return;
        }

        var list = annots as IList<PageAnnotation> ?? [.. annots];

        foreach (var ann in list)
        {
            switch (ann)
            {
                case TextAnnotation text:
                {
                    // The whole footprint is turned, not just the anchor, so the new Position is
                    // the top-left of the turned footprint; the text's own Rotation gains the same
                    // turn.
                    var b = Apply(new Rect(text.Position, text.FootprintSize));
                    text.Position = b.Location;
                    text.Rotation = TextTurn.Normalize(text.Rotation + d);
                    break;
                }
                case PlacedAnnotation placed:
                {
                    // The placed box is its source size times Scale, which is the area it covers
                    // on the page.
                    var b = Apply(new Rect(
                        placed.Position,
                        new System.Windows.Size(placed.SourceWidth * placed.Scale, placed.SourceHeight * placed.Scale)));
                    placed.Position = b.Location;
                    TurnPlacedContent(placed, d);
                    break;
                }
                case HighlightAnnotation hl:
                {
                    // Erase points live in the same page space as the highlight, so they take the
                    // same point mapping as its bounds.
                    hl.Bounds = Apply(hl.Bounds);
                    if (hl.Erases is not null)
                    {
                        foreach (var e in hl.Erases)
                        {
                            for (var j = 0; j < e.Points.Count; j++)
                            {
                                e.Points[j] = ApplyPoint(e.Points[j]);
                            }
                        }
                    }

                    break;
                }
                case InkAnnotation ink:
                    // Ink and measurement shapes are plain point lists, so each point is mapped on
                    // its own and no box is involved.
                    for (var j = 0; j < ink.Points.Count; j++)
                    {
                        ink.Points[j] = ApplyPoint(ink.Points[j]);
                    }

                    break;
                case MeasurementAnnotation m:
                    for (var j = 0; j < m.Points.Count; j++)
                    {
                        m.Points[j] = ApplyPoint(m.Points[j]);
                    }

                    if (m.LabelCenter is { } lc)
                    {
                        m.LabelCenter = ApplyPoint(lc);
                    }

                    break;
            }
        }

        // Maps a point on the old page onto the turned page.
        Point ApplyPoint(Point p) => d switch
        {
            90 => new Point(oldH - p.Y, p.X),
            270 => new Point(p.Y, oldW - p.X),
            _ => new Point(oldW - p.X, oldH - p.Y),
        };

        // Two opposite corners are mapped and Rect normalizes them, because a turn moves the old
        // top-left to another corner. With oldW 600, oldH 800 and d 90, the box (10, 20, 100x50)
        // maps to corners (780, 10) and (730, 110), giving (730, 10, 50x100).
        Rect Apply(Rect r)
        {
            var p1 = ApplyPoint(new Point(r.X, r.Y));
            var p2 = ApplyPoint(new Point(r.Right, r.Bottom));
            return new Rect(p1, p2);
        }
    }

    /// <summary>
    /// Turns a placed annotation's own pixels, strokes and vector paths by the same
    /// turn, swaps its source size on a quarter turn and clears its cached bitmap so
    /// it is rebuilt on demand.
    /// </summary>
    private static void TurnPlacedContent(PlacedAnnotation placed, int d)
    {
        // Read before the swap at the end, so every source-space mapping below uses the size from
        // before the turn.
        var sw = placed.SourceWidth;
        var sh = placed.SourceHeight;
        // The same mapping as ApplyPointForSize in matrix form; for 90 it gives x' = sh - y and y'
        // = x, and it is applied to vector paths.
        var matrix = d switch
        {
            90 => new System.Windows.Media.Matrix(0, 1, -1, 0, sh, 0),
            270 => new System.Windows.Media.Matrix(0, -1, 1, 0, 0, sw),
            _ => new System.Windows.Media.Matrix(-1, 0, 0, -1, sw, sh),
        };

        if (placed is ImageAnnotation img)
        {
            // Image pixels are not resampled here; only the Rotation property carries the turn.
            img.Rotation = TextTurn.Normalize(img.Rotation + d);
        }

        if (placed is SignatureAnnotation sig)
        {
            if (!string.IsNullOrEmpty(sig.ImageData))
            {
                try
                {
                    sig.ImageData = TurnPixels(sig.ImageData, d);
                }
                catch (Exception ex) when (ex is NotSupportedException or System.IO.IOException or FormatException or InvalidOperationException or ArgumentException)
                {
                    // undecodable pixels stay as they are
                }
            }

            // Signature strokes are in source space, so they use the source size rather than the
            // page size.
            foreach (var stroke in sig.Strokes)
            {
                for (var i = 0; i < stroke.Count; i++)
                {
                    stroke[i] = ApplyPointForSize(stroke[i]);
                }
            }

            var vectors = sig.Vectors;
            if (vectors is not null)
            {
                foreach (var v in vectors)
                {
                    v.Data = TurnPath(v.Data, matrix);
                }
            }

            Point ApplyPointForSize(Point p) => d switch
            {
                90 => new Point(sh - p.Y, p.X),
                270 => new Point(p.Y, sw - p.X),
                _ => new Point(sw - p.X, sh - p.Y),
            };
        }

        // Swap the source dimensions for a quarter turn; a half turn does not change them.
        if (d is 90 or 270)
        {
            (placed.SourceWidth, placed.SourceHeight) = (placed.SourceHeight, placed.SourceWidth);
        }

        // Cleared after the content and source size change, so the next render rebuilds the bitmap
        // from the turned data.
        placed.CachedBitmap = null;
    }

    private static string TurnPixels(string base64, int d)
    {
        using var stream = new System.IO.MemoryStream(Convert.FromBase64String(base64));
        // OnLoad reads all pixels when the frame is created, and only the first frame is kept.
        var source = System.Windows.Media.Imaging.BitmapDecoder
            .Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad)
            .Frames[0];
        var bitmap = new System.Windows.Media.Imaging.TransformedBitmap(source, new System.Windows.Media.RotateTransform(d));
        // The turned image is always written back as PNG, whatever format it was decoded from.
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));

        using var output = new System.IO.MemoryStream();
        encoder.Save(output);
        return Convert.ToBase64String(output.ToArray());
    }

    private static string TurnPath(string data, System.Windows.Media.Matrix matrix)
    {
        // The markup is parsed into a PathGeometry so each figure's points can be rewritten in
        // place.
        var path = System.Windows.Media.PathGeometry
            .CreateFromGeometry(System.Windows.Media.Geometry.Parse(data));
        // Arcs turn their ellipse axis by the same angle as the matrix.
        var tangentTurn = Math.Atan2(matrix.M12, matrix.M11) * 180.0 / Math.PI;
        foreach (var figure in path.Figures)
        {
            figure.StartPoint = matrix.Transform(figure.StartPoint);
            foreach (var segment in figure.Segments)
            {
                switch (segment)
                {
                    case System.Windows.Media.LineSegment line:
                        line.Point = matrix.Transform(line.Point);
                        break;
                    case System.Windows.Media.BezierSegment bezier:
                        bezier.Point1 = matrix.Transform(bezier.Point1);
                        bezier.Point2 = matrix.Transform(bezier.Point2);
                        bezier.Point3 = matrix.Transform(bezier.Point3);
                        break;
                    case System.Windows.Media.QuadraticBezierSegment quadratic:
                        quadratic.Point1 = matrix.Transform(quadratic.Point1);
                        quadratic.Point2 = matrix.Transform(quadratic.Point2);
                        break;
                    case System.Windows.Media.PolyLineSegment line:
                        TurnAll(line.Points);
                        break;
                    case System.Windows.Media.PolyBezierSegment bezier:
                        TurnAll(bezier.Points);
                        break;
                    case System.Windows.Media.PolyQuadraticBezierSegment quadratic:
                        TurnAll(quadratic.Points);
                        break;
                    case System.Windows.Media.ArcSegment arc:
                        arc.Point = matrix.Transform(arc.Point);
                        // The added angle is 90 for the quarter turn, -90 for 270 and 180 for the
                        // half turn; the matrix keeps orientation, so the sweep direction and
                        // radii stay as they are.
                        arc.RotationAngle += tangentTurn;
                        break;
                }
            }
        }

        // The invariant culture keeps '.' as the decimal separator, so the markup parses back the
        // same on any locale.
        return path.ToString(System.Globalization.CultureInfo.InvariantCulture);

        void TurnAll(System.Windows.Media.PointCollection points)
        {
            for (var i = 0; i < points.Count; i++)
            {
                points[i] = matrix.Transform(points[i]);
            }
        }
    }
}
