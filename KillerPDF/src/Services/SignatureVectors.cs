/*
 * Reads SVG path text into absolute move, line, cubic and close segments, maps their points
 * through a matrix, and writes them back as a compact path string. SvgSignatureDocument.Fit chains
 * these three steps to scale every imported shape into a box. Parse walks the text with a private
 * Reader cursor and tracks the current point, the subpath start and the last control point. It
 * turns quadratics and arcs into cubics, so only those four segment kinds ever leave it. Transform
 * and Format rely on that reduced set.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using WpfPoint = System.Windows.Point;

namespace KillerPDF.Services;

/// <summary>
/// Holds an imported signature's overall size and its shapes; only Width, Height and Shapes take
/// part in fitting.
/// </summary>
internal sealed record SvgSignatureDocument(
    string Source,
    double Width,
    double Height,
    IReadOnlyList<string> Paths,
    IReadOnlyList<SignatureVector> Shapes)
{
    /// <summary>
    /// Uses one scale for both axes, the smaller of the two ratios, so the result fits inside both
    /// limits and keeps its aspect ratio. For example, a 200×50 document with a 100×100 limit gives
    /// min(0.5, 2) = 0.5 and a 100×25 result.
    /// </summary>
    internal (List<SignatureVector> Shapes, double Width, double Height) Fit(double maxWidth, double maxHeight)
    {
        var scale = Math.Min(maxWidth / Width, maxHeight / Height);
        var matrix = VectorTransform.Scale(scale, scale);

        // Every shape's data is parsed, scaled and reformatted, so the stored data is always
        // absolute move, line, cubic and close text. Stroke width is scaled by the same factor so
        // line weight stays proportional; the other properties are copied unchanged.
        var shapes = Shapes.Select(shape => new SignatureVector
        {
            Data = SvgPathData.Format(SvgPathData.Transform(SvgPathData.Parse(shape.Data), matrix)),
            Fill = shape.Fill,
            Stroke = shape.Stroke,
            StrokeWidth = shape.StrokeWidth * scale,
            EvenOdd = shape.EvenOdd,
            LineCap = shape.LineCap,
            LineJoin = shape.LineJoin
        }).ToList();

        return (shapes, Width * scale, Height * scale);
    }
}

/// <summary>
/// Small SVG path support for imported signature vectors. WPF only recognises
/// its own path syntax, so SVG path data is normalised to absolute segments
/// here and stored as that same syntax.
/// </summary>
internal static class SvgPathData
{
    /// <summary>
    /// Returns an empty list for empty or separator-only text and throws FormatException on
    /// malformed data.
    /// </summary>
    internal static List<VectorSegment> Parse(string data)
    {
        var segments = new List<VectorSegment>();
        var reader = new Reader(data);

        // A value of '\0' means no command letter has been read yet, so a leading number is
        // rejected.
        var command = '\0';
        // Current point, subpath start, and control point used by S / T.
        double x = 0, y = 0, subX = 0, subY = 0, controlX = 0, controlY = 0;
        // Holds the upper-case letter of the last command, which S and T use to decide whether to
        // reflect a control point.
        var previous = '\0';
        // True while a subpath is open; Z clears it so a later drawing command reopens one.
        var hasCurrent = false;

        while (true)
        {
            reader.SkipSeparators();
            if (reader.AtEnd)
            {
                break;
            }

            // Omitted command letters repeat, except repeated moves become lines.
            if (reader.PeekCommand() is { } letter)
            {
                command = letter;
                reader.Advance();
            }
            else if (command == '\0')
            {
                throw new FormatException("Path data must start with a move command.");
            }
            else if (command is 'Z' or 'z')
            {
                throw new FormatException("Path data has a number after a close command.");
            }

            // Each repeated pair is relative to the point reached by the pair before it, so "l 10
            // 0 10 0" from (0,0) reaches (10,0) and then (20,0).
            var relative = char.IsLower(command);
            var baseX = relative ? x : 0;
            var baseY = relative ? y : 0;

            // A drawing command without an open subpath starts one at the current point.
            if (char.ToUpperInvariant(command) is not ('M' or 'Z') && !hasCurrent)
            {
                segments.Add(VectorSegment.MoveTo(x, y));
                subX = x;
                subY = y;
                hasCurrent = true;
            }

            switch (char.ToUpperInvariant(command))
            {
                case 'M':
                    x = baseX + reader.Number();
                    y = baseY + reader.Number();
                    segments.Add(VectorSegment.MoveTo(x, y));
                    subX = x;
                    subY = y;
                    hasCurrent = true;
                    // Later pairs after a move are lines, and they keep the move's relative or
                    // absolute form.
                    command = relative ? 'l' : 'L';
                    break;
                case 'L': x = baseX + reader.Number(); y = baseY + reader.Number(); segments.Add(VectorSegment.LineTo(x, y)); break;
                // H and V change one coordinate and keep the other from the current point.
                case 'H': x = baseX + reader.Number(); segments.Add(VectorSegment.LineTo(x, y)); break;
                case 'V': y = baseY + reader.Number(); segments.Add(VectorSegment.LineTo(x, y)); break;
                case 'C':
                    {
                        var c1x = baseX + reader.Number(); var c1y = baseY + reader.Number();
                        // The second control point is kept in controlX/controlY so a following S
                        // can reflect it.
                        controlX = baseX + reader.Number(); controlY = baseY + reader.Number();
                        x = baseX + reader.Number(); y = baseY + reader.Number();
                        segments.Add(VectorSegment.CubicTo(c1x, c1y, controlX, controlY, x, y));
                        break;
                    }
                case 'S':
                    {
                        // Reflect the previous control point unless the previous
                        // segment was not a curve.
                        var (c1x, c1y) = previous is 'C' or 'S'
                            ? (2 * x - controlX, 2 * y - controlY)
                            : (x, y);
                        controlX = baseX + reader.Number(); controlY = baseY + reader.Number();
                        x = baseX + reader.Number(); y = baseY + reader.Number();
                        segments.Add(VectorSegment.CubicTo(c1x, c1y, controlX, controlY, x, y));
                        break;
                    }
                case 'Q':
                    {
                        var qx = baseX + reader.Number(); var qy = baseY + reader.Number();
                        var ex = baseX + reader.Number(); var ey = baseY + reader.Number();
                        AddQuadratic(segments, x, y, qx, qy, ex, ey);
                        // Stores the quadratic control, not the elevated cubic controls, so a
                        // following T reflects the right point.
                        x = ex; y = ey; controlX = qx; controlY = qy;
                        break;
                    }
                case 'T':
                    {
                        var (qx, qy) = previous is 'Q' or 'T'
                            ? (2 * x - controlX, 2 * y - controlY)
                            : (x, y);
                        var ex = baseX + reader.Number(); var ey = baseY + reader.Number();
                        AddQuadratic(segments, x, y, qx, qy, ex, ey);
                        x = ex; y = ey; controlX = qx; controlY = qy;
                        break;
                    }
                case 'A':
                    {
                        // Negative radii are treated as their absolute value; the rotation is in
                        // degrees.
                        var rx = Math.Abs(reader.Number()); var ry = Math.Abs(reader.Number());
                        var rotation = reader.Number();
                        var large = reader.Flag(); var sweep = reader.Flag();
                        var ex = baseX + reader.Number(); var ey = baseY + reader.Number();
                        AddArc(segments, x, y, rx, ry, rotation, large, sweep, ex, ey);
                        // controlX/controlY are left unchanged, but previous becomes 'A', so a
                        // following S or T uses the current point as its first control.
                        x = ex; y = ey;
                        break;
                    }
                case 'Z':
                    // A repeated Z with no open subpath adds no second ClosePath but still resets
                    // the current point.
                    if (hasCurrent)
                    {
                        segments.Add(VectorSegment.ClosePath);
                    }
                    x = subX; y = subY;
                    hasCurrent = false;
                    break;
                default:
                    throw new FormatException($"Path data uses an unknown command '{command}'.");
            }

            // Upper-casing lets relative and absolute forms count the same for reflection.
            previous = char.ToUpperInvariant(command);
        }

        return segments;
    }

    /// <summary>
    /// Maps the end point and, for cubics, both control points; ClosePath and any other verb are
    /// copied as they are.
    /// </summary>
    internal static List<VectorSegment> Transform(IEnumerable<VectorSegment> segments, VectorTransform matrix)
    {
        var result = new List<VectorSegment>();
        foreach (var segment in segments)
        {
            var (x, y) = matrix.Apply(segment.X, segment.Y);
            switch (segment.Verb)
            {
                case VectorVerb.Move:
                    result.Add(VectorSegment.MoveTo(x, y));
                    break;
                case VectorVerb.Line:
                    result.Add(VectorSegment.LineTo(x, y));
                    break;
                case VectorVerb.Cubic:
                    var (c1x, c1y) = matrix.Apply(segment.X1, segment.Y1);
                    var (c2x, c2y) = matrix.Apply(segment.X2, segment.Y2);
                    result.Add(VectorSegment.CubicTo(c1x, c1y, c2x, c2y, x, y));
                    break;
                default:
                    result.Add(segment);
                    break;
            }
        }
        return result;
    }

    /// <summary>
    /// Writes the verb, then its coordinates, separated by spaces, for example "M 0 0 L 10 5 Z".
    /// Any verb other than move, line or cubic is written as Z.
    /// </summary>
    internal static string Format(IEnumerable<VectorSegment> segments)
    {
        var text = new System.Text.StringBuilder();
        foreach (var segment in segments)
        {
            switch (segment.Verb)
            {
                case VectorVerb.Move:
                    Append('M', segment.X, segment.Y);
                    break;
                case VectorVerb.Line:
                    Append('L', segment.X, segment.Y);
                    break;
                case VectorVerb.Cubic:
                    Append('C', segment.X1, segment.Y1, segment.X2, segment.Y2, segment.X, segment.Y);
                    break;
                default:
                    Append('Z');
                    break;
            }
        }
        return text.ToString();

        void Append(char verb, params double[] values)
        {
            if (text.Length > 0)
            {
                text.Append(' ');
            }
            text.Append(verb);
            foreach (var value in values)
            {
                // Three decimals with the "0.###" format drops trailing zeros, so 1.23456 is
                // written "1.235" and 2.0 is written "2".
                var rounded = Math.Round(value, 3);
                if (rounded == 0)
                {
                    // A value such as -0.0004 rounds to negative zero, which equals 0 and is
                    // replaced here.
                    rounded = 0; // Avoid -0 in imported paths.
                }
                text.Append(' ').Append(rounded.ToString("0.###", CultureInfo.InvariantCulture));
            }
        }
    }

    /// <summary>
    /// A forward-only cursor over the path text; _index only moves back when an exponent turns out
    /// to have no digits.
    /// </summary>
    private sealed class Reader(string text)
    {
        private int _index;

        internal bool AtEnd => _index >= text.Length;

        internal void Advance() => _index++;

        internal void SkipSeparators()
        {
            while (_index < text.Length && (char.IsWhiteSpace(text[_index]) || text[_index] == ','))
            {
                _index++;
            }
        }

        /// <summary>
        /// Only looks at the character; the caller must call Advance to consume it. 'e' and 'E' are
        /// not command letters, so they never cut a number short.
        /// </summary>
        internal char? PeekCommand() => _index < text.Length && "MmLlHhVvCcSsQqTtAaZz".Contains(text[_index])
            ? text[_index]
            : null;

        // Readers use the invariant culture: SVG arrives with a '.' decimal
        // mark regardless of the user's locale.
        internal double Number()
        {
            // Accepts an optional sign, digits and at most one dot, so "1-2" reads as 1 then -2
            // and "0.5.5" reads as 0.5 then .5.
            SkipSeparators();
            var start = _index;
            if (_index < text.Length && text[_index] is '+' or '-')
            {
                _index++;
            }

            var hasDigits = false;
            var hasDot = false;
            while (_index < text.Length)
            {
                var c = text[_index];
                if (char.IsAsciiDigit(c))
                {
                    hasDigits = true;
                }
                else if (c == '.' && !hasDot)
                {
                    hasDot = true;
                }
                else
                {
                    break;
                }
                _index++;
            }

            // An exponent belongs to the number only when followed by digits.
            if (hasDigits && _index < text.Length && text[_index] is 'E' or 'e')
            {
                // If no digit follows the 'e', the cursor returns to the 'e' and the number ends
                // before it.
                var mark = _index++;
                if (_index < text.Length && text[_index] is '+' or '-')
                {
                    _index++;
                }
                if (_index < text.Length && char.IsAsciiDigit(text[_index]))
                {
                    while (_index < text.Length && char.IsAsciiDigit(text[_index]))
                    {
                        _index++;
                    }
                }
                else
                {
                    _index = mark;
                }
            }

            if (!hasDigits)
            {
                // A lone sign or dot is rejected here.
                throw new FormatException("Path data is missing a number.");
            }

            // Overflowing input such as "1e999" parses to infinity and is rejected by the
            // finiteness check.
            if (!double.TryParse(text.AsSpan(start, _index - start),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
            {
                throw new FormatException("Path data contains an invalid number.");
            }
            return value;
        }

        // Arc flags may run together without separators, so single digits only.
        internal bool Flag()
        {
            // For example, "a 5 5 0 1110 10" reads large=1 and sweep=1, then 10 and 10 as the end
            // point.
            SkipSeparators();
            if (_index >= text.Length || text[_index] is not ('0' or '1'))
            {
                throw new FormatException("Path data has an invalid arc flag.");
            }
            return text[_index++] == '1';
        }
    }

    // Splits an elliptical arc into cubic Béziers via the SVG endpoint-to-center
    // conversion (SVG 1.1, F.6.5/F.6.6), with at most 90 degrees per piece.
    private static void AddArc(List<VectorSegment> segments, double x0, double y0,
        double rx, double ry, double angleDegrees, bool large, bool sweep, double x, double y)
    {
        // The caller still moves the current point to the arc end, so nothing changes.
        if (x0 == x && y0 == y)
        {
            return; // An arc with identical endpoints draws nothing.
        }
        if (rx == 0 || ry == 0)
        {
            // A zero radius draws a straight line to the end point.
            segments.Add(VectorSegment.LineTo(x, y));
            return;
        }

        var angle = angleDegrees * Math.PI / 180;
        var cos = Math.Cos(angle);
        var sin = Math.Sin(angle);
        // Takes half the vector between the endpoints and rotates it by minus the ellipse rotation
        // into the ellipse's own frame, giving (px, py).
        var dx = (x0 - x) / 2;
        var dy = (y0 - y) / 2;
        var px = cos * dx + sin * dy;
        var py = -sin * dx + cos * dy;

        // Scale up radii that cannot reach the endpoints.
        var lambda = px * px / (rx * rx) + py * py / (ry * ry);
        if (lambda > 1)
        {
            var scale = Math.Sqrt(lambda);
            rx *= scale;
            ry *= scale;
        }

        var numerator = rx * rx * ry * ry - rx * rx * py * py - ry * ry * px * px;
        var denominator = rx * rx * py * py + ry * ry * px * px;
        var factor = denominator == 0 ? 0 : Math.Sqrt(Math.Max(0, numerator / denominator));
        // Of the two possible centers, this sign picks the one that matches the large-arc and
        // sweep flags.
        if (large == sweep)
        {
            factor = -factor;
        }
        var cxp = factor * rx * py / ry;
        var cyp = -factor * ry * px / rx;
        var cx = cos * cxp - sin * cyp + (x0 + x) / 2;
        var cy = sin * cxp + cos * cyp + (y0 + y) / 2;

        double Angle(double ux, double uy, double vx, double vy)
        {
            return Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
        }

        // Gives the angles as ellipse parameters in radians. The sweep is then shifted by a full
        // turn where needed so its sign matches the sweep flag.
        var startAngle = Angle(1, 0, (px - cxp) / rx, (py - cyp) / ry);
        var sweepAngle = Angle((px - cxp) / rx, (py - cyp) / ry, (-px - cxp) / rx, (-py - cyp) / ry);
        if (!sweep && sweepAngle > 0)
        {
            sweepAngle -= 2 * Math.PI;
        }
        else if (sweep && sweepAngle < 0)
        {
            sweepAngle += 2 * Math.PI;
        }

        // For example, a 180° sweep gives 2 pieces of 90°. The 1e-9 keeps an exact 90° from
        // rounding up to 2 pieces, and Max ensures at least one piece.
        var pieces = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweepAngle) / (Math.PI / 2) - 1e-9));
        var delta = sweepAngle / pieces;
        // The control points sit kappa times the tangent from each end, with kappa = 4/3·tan(θ/4);
        // for 90° this is about 0.5523.
        var kappa = Math.Tan(delta / 4) * 4 / 3;

        (double X, double Y) Point(double t) =>
            (cx + rx * Math.Cos(t) * cos - ry * Math.Sin(t) * sin,
             cy + rx * Math.Cos(t) * sin + ry * Math.Sin(t) * cos);

        (double X, double Y) Tangent(double t) =>
            (-rx * Math.Sin(t) * cos - ry * Math.Cos(t) * sin,
             -rx * Math.Sin(t) * sin + ry * Math.Cos(t) * cos);

        for (var piece = 0; piece < pieces; piece++)
        {
            var t1 = startAngle + piece * delta;
            var t2 = t1 + delta;
            var (p1x, p1y) = Point(t1);
            // The last piece ends exactly on the given end point, so round-off in Point does not
            // leave a gap before the next segment.
            var (p2x, p2y) = piece == pieces - 1 ? (x, y) : Point(t2);
            var (d1x, d1y) = Tangent(t1);
            var (d2x, d2y) = Tangent(t2);
            segments.Add(VectorSegment.CubicTo(
                p1x + kappa * d1x, p1y + kappa * d1y,
                p2x - kappa * d2x, p2y - kappa * d2y, p2x, p2y));
        }
    }

    // Elevates a quadratic Bézier to an exact equivalent cubic.
    private static void AddQuadratic(List<VectorSegment> segments,
        double x0, double y0, double qx, double qy, double x, double y)
    {
        // Each cubic control lies two thirds of the way from its end point toward the quadratic
        // control. For example, (0,0), (3,3), (6,0) gives controls (2,2) and (4,2).
        segments.Add(VectorSegment.CubicTo(
            x0 + 2.0 / 3 * (qx - x0), y0 + 2.0 / 3 * (qy - y0),
            x + 2.0 / 3 * (qx - x), y + 2.0 / 3 * (qy - y), x, y));
    }
}
