using System.Windows;

namespace KillerPDF.Services;

/// <summary>Pure measurement geometry. Every function is deterministic and screen-independent
/// so both interaction hosts share one truth.</summary>
internal static class MeasurementGeometry
{
    /// <summary>
    /// Any kind other than distance or perimeter, including area and angle, needs three points.
    /// </summary>
    internal static int MinimumPoints(MeasurementKind kind) => kind switch
    {
        MeasurementKind.Distance => 2,
        MeasurementKind.Perimeter => 2,
        _ => 3
    };

    internal static bool IsUsable(MeasurementAnnotation measurement)
    {
        var points = measurement.Points;
        // All thresholds are in render units, and the area one is 0.5 square units.
        if (points.Count < MinimumPoints(measurement.Kind)) return false;
        return measurement.Kind switch
        {
            MeasurementKind.Area => Math.Abs(SignedArea(points)) > 0.5,
            // Slope: both arms must reach the 0.5-render-unit threshold a distance uses; a
            // degenerate arm has no defined angle at its apex.
            MeasurementKind.Angle =>
                (points[0] - points[1]).Length > 0.5 && (points[2] - points[1]).Length > 0.5,
            _ => PathLength(points, false) > 0.5
        };
    }

    /// <summary>Converts the stored render-point quantity into the chosen unit; angles are in degrees.</summary>
    internal static double Value(MeasurementAnnotation measurement, double pointsPerUnit)
    {
        var points = measurement.Points;
        // Area is multiplied by this factor twice because it scales with the square of the length
        // unit.
        double unitsPerPdfPoint = pointsPerUnit * measurement.UnitsPerPoint;
        return measurement.Kind switch
        {
            MeasurementKind.Distance => points.Count >= 2 ? (points[1] - points[0]).Length * unitsPerPdfPoint : 0,
            MeasurementKind.Perimeter => PathLength(points, measurement.Closed) * unitsPerPdfPoint,
            MeasurementKind.Area => Math.Abs(SignedArea(points)) * unitsPerPdfPoint * unitsPerPdfPoint,
            MeasurementKind.Angle => points.Count >= 3 ? AngleDegrees(points[0], points[1], points[2]) : 0,
            _ => 0
        };
    }

    /// <summary>The exact text rendered at the label centre: the value formatted with the
    /// measurement's unit and precision, or in degrees for an angle.</summary>
    internal static string Label(MeasurementAnnotation measurement, double pointsPerUnit, System.Globalization.CultureInfo culture)
    {
        var value = Value(measurement, pointsPerUnit);
        return measurement.Kind switch
        {
            MeasurementKind.Area => MeasurementUnits.FormatArea(value, measurement.Unit, measurement.Precision, culture),
            MeasurementKind.Angle => MeasurementUnits.FormatAngle(value, culture),
            _ => MeasurementUnits.FormatLength(value, measurement.Unit, measurement.Precision, culture)
        };
    }

    /// <summary>A finite label centre on the measured feature: a distance's label sits just beside
    /// its segment, a perimeter's beside its longest edge, a polygon's at its centroid (falling
    /// back to the vertex average for near-collinear vertices), and a slope's inside the wedge
    /// beyond its arc. Pure render-space geometry shared by both interaction hosts.</summary>
    internal static Point AutoLabelCenter(MeasurementAnnotation measurement)
    {
        var points = measurement.Points;
        if (points.Count == 0) return default;
        // The label clears its own height as well as the stroke.
        double clearance = measurement.LabelSize * 0.9 + measurement.StrokeWidth;
        switch (measurement.Kind)
        {
            case MeasurementKind.Distance:
                if (points.Count >= 2)
                {
                    return Beside(points[0], points[1], clearance);
                }

                break;
            case MeasurementKind.Perimeter:
                if (points.Count >= 2)
                {
                    // A closed perimeter adds the wrap edge from the last point back to the first;
                    // the modulo below reaches it.
                    int edges = measurement.Closed ? points.Count : points.Count - 1;
                    var longest = 0;
                    // Starting at -1 lets even a zero-length first edge win, and the strict
                    // comparison keeps the earliest edge on ties.
                    var longestLength = -1.0;
                    for (var index = 0; index < edges; index++)
                    {
                        var length = (points[(index + 1) % points.Count] - points[index]).Length;
                        if (length > longestLength)
                        {
                            longestLength = length;
                            longest = index;
                        }
                    }

                    return Beside(points[longest], points[(longest + 1) % points.Count], clearance);
                }

                break;
            case MeasurementKind.Area:
                if (points.Count >= 3)
                {
                    return Centroid(points);
                }

                break;
            case MeasurementKind.Angle:
                if (points.Count >= 3)
                {
                    var first = points[0] - points[1];
                    var second = points[2] - points[1];
                    // A near-zero arm has no direction, so the label falls back to the apex.
                    if (first.Length < 0.001 || second.Length < 0.001)
                    {
                        return points[1];
                    }

                    first.Normalize();
                    second.Normalize();
                    var inward = first + second;
                    // Opposite arms at 180 degrees cancel out, so the perpendicular of the first
                    // arm is used instead.
                    if (inward.Length < 0.001)
                    {
                        inward = new Vector(-first.Y, first.X);
                    }

                    inward.Normalize();
                    var font = Math.Max(1.0, measurement.LabelSize);
                    var boxWidth = font * 1.9500000000000002;
                    var boxHeight = font * 0.8;
                    // the ray must clear the BOX (corner support function) along inward too,
                    // else a wide label on a narrow wedge sits under its apex arm
                    var support = Math.Abs(inward.X) * boxWidth + Math.Abs(inward.Y) * boxHeight;
                    // The offset from the apex is the arc radius plus the stroke plus a gap of 0.3
                    // font, plus the box support.
                    return points[1] +
                        inward * (MeasurementGeometry.ArcRadius(measurement) + measurement.StrokeWidth +
                                  font * 0.3 + support);
                }

                break;
        }

        // Used when the kind has too few points for its own placement.
        return points[0];
    }

    /// <summary>The wedge radius shared by the renderer and hit testing: 0.3 of the shorter arm,
    /// kept between 6 render units and 2.5 label sizes.
    /// Points run arm1 → apex → arm2; fewer than three yield none.</summary>
    internal static double ArcRadius(MeasurementAnnotation measurement)
    {
        var points = measurement.Points;
        if (points.Count < 3)
        {
            return 0.0;
        }

        // The upper bound never falls below 6, so a small label size yields 6. Example: arms of
        // 40 and 100 with label size 10 give 12, inside [6, 25].
        return Math.Clamp(Math.Min((points[0] - points[1]).Length, (points[2] - points[1]).Length) * 0.3,
            6.0,
            Math.Max(6.0, measurement.LabelSize * 2.5));
    }

    /// <summary>Samples the wedge arc from arm1 to arm2 along the shorter sweep, in at least four
    /// steps and no more than π/24 apart. Points run arm1 → apex → arm2.</summary>
    internal static List<Point> ArcPoints(MeasurementAnnotation measurement)
    {
        var points = measurement.Points;
        var arc = new List<Point>();
        if (points.Count < 3)
        {
            return arc;
        }

        var corner = points[1];
        var radius = ArcRadius(measurement);
        var startAngle = Math.Atan2(points[0].Y - corner.Y, points[0].X - corner.X);
        var sweep = Math.Atan2(points[2].Y - corner.Y, points[2].X - corner.X) - startAngle;
        // Normalising to [-π, π] makes the arc take the shorter way round between the arms.
        while (sweep > Math.PI)
        {
            sweep -= 2.0 * Math.PI;
        }

        while (sweep < -Math.PI)
        {
            sweep += 2.0 * Math.PI;
        }

        // Example: a 90° sweep gives 12 steps and 13 points, and any sweep under about 30° still
        // gets 4 steps.
        var steps = Math.Max(4, (int)Math.Ceiling(Math.Abs(sweep) / 0.1308996938995747));
        for (var index = 0; index <= steps; index++)
        {
            var angle = startAngle + sweep * index / steps;
            arc.Add(new Point(
                corner.X + Math.Cos(angle) * radius,
                corner.Y + Math.Sin(angle) * radius));
        }

        return arc;
    }

    /// <summary>Distance endpoint ticks: a short perpendicular bar at each endpoint, sized from
    /// 6 points in the chosen unit and floored by the stroke width. Lines in render coordinates;
    /// empty for non-distances or a zero-length distance.</summary>
    internal static (Point Start, Point End)[] DistanceTicks(MeasurementAnnotation measurement, double pointsPerUnit)
    {
        var points = measurement.Points;
        if (measurement.Kind != MeasurementKind.Distance || points.Count < 2)
        {
            return Array.Empty<(Point, Point)>();
        }

        var direction = points[1] - points[0];
        if (direction.Length < 0.001)
        {
            return Array.Empty<(Point, Point)>();
        }

        direction.Normalize();
        var perpendicular = new Vector(-direction.Y, direction.X);
        // A non-positive pointsPerUnit falls back to 6. Example: pointsPerUnit 2 and stroke 1 give
        // max(3, 4) × 0.45 = 1.8 either side.
        var half = Math.Max(pointsPerUnit > 0 ? 6.0 / pointsPerUnit : 6.0, measurement.StrokeWidth * 4.0) * 0.45;
        return new[]
        {
            (points[0] + perpendicular * half, points[0] - perpendicular * half),
            (points[1] + perpendicular * half, points[1] - perpendicular * half)
        };
    }

    /// <summary>The render-space, screen-independent rectangle used to draw and hit-test the label.</summary>
    internal static Rect LabelBox(Point center, double textWidth, double size)
    {
        // Example: size 10 with text width 40 gives a box 46 wide and 16 high centred on the
        // point.
        var padding = size * 0.3;
        return new Rect(
            center.X - textWidth / 2 - padding,
            center.Y - size / 2 - padding,
            textWidth + 2 * padding, size + 2 * padding);
    }

    internal static double PathLength(IReadOnlyList<Point> points, bool closed)
    {
        double length = 0;
        for (var index = 1; index < points.Count; index++) length += (points[index] - points[index - 1]).Length;
        // The closing edge is added only from three points up, so a closed two-point path is not
        // counted twice.
        if (closed && points.Count > 2) length += (points[0] - points[points.Count - 1]).Length;
        return length;
    }

    /// <summary>
    /// Shoelace formula, whose sign follows the winding direction, so callers take the absolute
    /// value. Example: the unit square gives magnitude 1.
    /// </summary>
    internal static double SignedArea(IReadOnlyList<Point> points)
    {
        double area = 0;
        for (var index = 0; index < points.Count; index++)
        {
            var a = points[index];
            var b = points[(index + 1) % points.Count];
            area += a.X * b.Y - b.X * a.Y;
        }

        return area / 2;
    }

    internal static double AngleDegrees(Point first, Point corner, Point second)
    {
        var v1 = first - corner;
        var v2 = second - corner;
        var denominator = v1.Length * v2.Length;
        // A zero-length arm returns 0 instead of dividing by zero.
        if (denominator < 1e-9)
        {
            return 0;
        }

        // The clamp keeps rounding from pushing the cosine past ±1, where Acos returns NaN;
        // results are unsigned and fall in [0, 180].
        return Math.Acos(Math.Clamp((v1.X * v2.X + v1.Y * v2.Y) / denominator, -1, 1)) * 180.0 / Math.PI;
    }

    internal static bool Contains(IReadOnlyList<Point> polygon, Point point)
    {
        var inside = false;
        for (int index = 0, previous = polygon.Count - 1; index < polygon.Count; previous = index++)
        {
            var a = polygon[index];
            var b = polygon[previous];
            // Even-odd ray casting; the division is reached only when the edge straddles the
            // point's Y, so b.Y − a.Y is non-zero.
            if (a.Y > point.Y != b.Y > point.Y && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    // The segment midpoint offset by the clearance along the normal that points up the page
    // (negative render Y), ties going left, so the placement has a stable first attempt.
    private static Point Beside(Point start, Point end, double clearance)
    {
        var direction = end - start;
        var middle = start + direction / 2;
        if (direction.Length < 0.001)
        {
            // A zero-length segment has no normal, so the label goes straight up the page.
            return new Point(middle.X, middle.Y - clearance);
        }

        var normal = new Vector(-direction.Y, direction.X);
        normal.Normalize();
        // A vertical segment has a horizontal normal; the leftward one is chosen so placement does
        // not depend on point order.
        if (normal.Y > 0 || (Math.Abs(normal.Y) < 1e-9 && normal.X > 0))
        {
            normal = -normal;
        }

        return middle + normal * clearance;
    }

    private static Point Centroid(IReadOnlyList<Point> points)
    {
        double area = SignedArea(points);
        // A near-zero area would divide by almost nothing below, so the vertex average is used
        // instead.
        if (Math.Abs(area) < 1e-6)
        {
            return new Point(points.Average(point => point.X), points.Average(point => point.Y));
        }

        double cx = 0;
        double cy = 0;
        for (var index = 0; index < points.Count; index++)
        {
            var a = points[index];
            var b = points[(index + 1) % points.Count];
            double cross = a.X * b.Y - b.X * a.Y;
            cx += (a.X + b.X) * cross;
            cy += (a.Y + b.Y) * cross;
        }

        // Example: the triangle (0,0), (6,0), (0,6) has area 18 and centroid (2, 2).
        return new Point(cx / (6 * area), cy / (6 * area));
    }
}
