namespace KillerPDF.Services;

using System;
using System.Windows;

/// Conversions between canvas space (the upright page, top-left origin, y down) and
/// reading space (the page turned clockwise by a multiple of 90 degrees).
internal static class TextTurn
{
    // Normalises any turn, including negative ones, to 0, 90, 180 or 270.
    internal static int Normalize(int turn) => ((turn % 360) + 360) % 360;

    // The turn implied by a run's baseline: the dominant axis decides, and a
    // degenerate baseline counts as level.
    internal static int FromBaseline(Point start, Point end)
    {
        var dx = end.X - start.X;
        var dy = end.Y - start.Y;
        // Checking for exact zero means a baseline of zero length returns 0 instead of 90 or 270.
        if (dx == 0 && dy == 0)
        {
            return 0;
        }
        // Ties between the axes count as horizontal, so an exact diagonal reads as level or upside
        // down. With y pointing down, a baseline running downward means 90; for example dx = -3
        // and dy = 2 gives 180.
        return Math.Abs(dx) >= Math.Abs(dy) ? (dx > 0 ? 0 : 180) : (dy > 0 ? 90 : 270);
    }

    // A canvas point expressed in reading space.
    internal static Point ToReading(Point canvas, int turn) => Normalize(turn) switch {
        90 => new Point(canvas.Y, -canvas.X),
        180 => new Point(-canvas.X, -canvas.Y),
        270 => new Point(-canvas.Y, canvas.X),
        _ => canvas,
    };

    // A reading-space point expressed back in canvas space.
    internal static Point FromReading(Point reading, int turn) => Normalize(turn) switch {
        90 => new Point(-reading.Y, reading.X),
        180 => new Point(-reading.X, -reading.Y),
        270 => new Point(reading.Y, -reading.X),
        _ => reading,
    };

    /// <summary>
    /// The Rect(Point, Point) constructor orders the corners itself, so the swapped corners still
    /// give a valid rectangle. For example, (0,0)-(10,5) at 90 becomes x 0..5 and y -10..0, so
    /// width and height swap.
    /// </summary>
    internal static Rect ToReading(Rect canvas, int turn)
        => Normalize(turn) == 0 ? canvas : new Rect(ToReading(canvas.TopLeft, turn), ToReading(canvas.BottomRight, turn));

    /// <summary>
    /// This is the inverse of ToReading for the same turn. The corners are reordered in the same
    /// way.
    /// </summary>
    internal static Rect FromReading(Rect reading, int turn)
        => Normalize(turn) == 0 ? reading : new Rect(FromReading(reading.TopLeft, turn), FromReading(reading.BottomRight, turn));

    // The size of an area after turning: quarter turns swap width and height.
    internal static Size Footprint(int turn, double width, double height)
        => Normalize(turn) is 90 or 270 ? new Size(height, width) : new Size(width, height);

    // Where the turned page's origin lands relative to the upright one.
    internal static Vector OriginOffset(int turn, double width, double height) => Normalize(turn) switch {
        90 => new Vector(height, 0),
        180 => new Vector(width, height),
        270 => new Vector(0, width),
        _ => new Vector(0, 0),
    };

    // The 2x2 matrix coefficients for the turn.
    internal static (double A, double B, double C, double D) Matrix(int turn) => Normalize(turn) switch {
        90 => (0, 1, -1, 0),
        180 => (-1, 0, 0, -1),
        270 => (0, -1, 1, 0),
        _ => (1, 0, 0, 1),
    };
}
