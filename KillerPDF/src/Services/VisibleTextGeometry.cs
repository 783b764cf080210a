/*
 * Finds which characters of a page's text runs are at least partly inside a screen viewport and
 * returns them as merged half-open index ranges. Each character's PDF-space box goes to canvas
 * coordinates through RedactionGeometry.PageToCanvas, then to the screen through a matrix built
 * from toScreen, and is clipped against the viewport.
 */
using System.Windows;
using System.Windows.Media;
using KillerPdf.Engine.Documents;

namespace KillerPDF.Services;

internal static class VisibleTextGeometry
{
    internal static List<(int Start, int End)> VisibleCarets(
        PageTextRuns runs,
        double canvasWidth,
        double canvasHeight,
        int rotation,
        Func<Point, Point> toScreen,
        Rect viewport)
    {
        // The matrix comes from three samples (the origin and the two canvas edges), so it matches
        // toScreen exactly only when toScreen is affine.
        var o = toScreen(default);
        var dx = (toScreen(new Point(canvasWidth, 0)) - o) / canvasWidth;
        var dy = (toScreen(new Point(0, canvasHeight)) - o) / canvasHeight;
        var view = new Matrix(dx.X, dx.Y, dy.X, dy.Y, o.X, o.Y);
        var ranges = new List<(int Start, int End)>();
        for (var charIndex = 0; charIndex < runs.Chars.Count; charIndex++)
        {
            var run = runs.Chars[charIndex];
            var source = new PdfContentBounds(run.Left, run.Bottom, run.Right, run.Top);
            // With no native source text, bounds come from the character's line record, and
            // characters whose line index is out of range are skipped.
            if (runs.NativeSourceText == null)
            {
                // Compatibility source uses opaque rows rather than visual clusters.
                if (run.Line < 0 || run.Line >= runs.Lines.Count)
                    continue;
                source = TextRunService.CharacterBounds(run, runs.Lines[run.Line]);
            }
            else if (!double.IsFinite(source.Left) || !double.IsFinite(source.Bottom)
                || !double.IsFinite(source.Right) || !double.IsFinite(source.Top))
            {
                continue;
            }

            var rect = RedactionGeometry.PageToCanvas(
                source.Left,
                source.Bottom,
                source.Right,
                source.Top,
                runs.PdfWidth,
                runs.PdfHeight,
                canvasWidth,
                canvasHeight,
                rotation);
            var onScreen = Rect.Intersect(viewport, Rect.Transform(rect, view));
            // An overlap with zero area, such as a box only touching the viewport edge, counts as
            // not visible.
            if (onScreen.IsEmpty || onScreen.Width <= 0 || onScreen.Height <= 0)
                continue;

            // Consecutive visible indices extend the last range; visible characters 3, 4 and 6
            // give (3,5) and (6,7).
            if (ranges.Count > 0 && ranges[^1].End == charIndex)
                ranges[^1] = (ranges[^1].Start, charIndex + 1);
            else
                ranges.Add((charIndex, charIndex + 1));
        }

        return ranges;
    }
}
