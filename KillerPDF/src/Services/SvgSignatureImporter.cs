/*
 * Converts an SVG file into a list of filled or stroked vector outlines for a signature, and
 * rejects files with active content, external references, deep nesting or too many segments.
 * Import parses the XML with DTDs prohibited and takes the canvas from viewBox or width/height. It
 * then walks the element tree with Collect, which passes a Style record from parent to child so
 * that fill, stroke, opacity, transform and visibility inherit. Outline turns each drawable
 * element into segments, which are mapped through the accumulated matrix and formatted back to
 * path data. Colours are ARGB uints with alpha in the top byte, and one segment counter is shared
 * by reference across the whole walk.
 */
using System.Globalization;
using System.IO;
using System.Xml;
using System.Xml.Linq;

namespace KillerPDF.Services;

/// <summary>
/// All members are static and stateless; the only shared data is the read-only NamedColors table.
/// </summary>
internal static class SvgSignatureImporter
{
    /// <summary>
    /// Cap on the total number of outline segments over all shapes. Collect adds to the count
    /// before any fill, stroke or paper filtering, so invisible shapes also count toward it.
    /// </summary>
    private const int MaxSegments = 500_000;
    /// <summary>
    /// Deepest element nesting accepted, counted from the root at depth 0.
    /// </summary>
    private const int MaxDepth = 64;
    /// <summary>
    /// Opaque black in ARGB. It is the root fill, the root currentColor, and the result for any
    /// paint value that cannot be parsed.
    /// </summary>
    private const uint Black = 0xFF000000;

    /// <summary>
    /// Throws InvalidDataException for a non-svg root, forbidden content, excessive depth, a
    /// missing canvas size or no visible shapes. Malformed XML fails while loading the document.
    /// </summary>
    internal static SvgSignatureDocument Import(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var text = File.ReadAllText(path);
        using var textReader = new StringReader(text);
        // With DTD processing prohibited and no resolver, entity declarations and external fetches
        // are refused while parsing.
        using var reader = XmlReader.Create(textReader, new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null
        });
        var root = XDocument.Load(reader).Root ?? throw new InvalidDataException("The SVG document is empty.");
        if (root.Name.LocalName != "svg")
            throw new InvalidDataException("The signature file does not contain an SVG root.");
        // Only local names are compared, so a forbidden element or attribute is rejected whatever
        // namespace prefix it carries. Any attribute whose name begins with "on" is rejected, and
        // any attribute named href.
        if (root.Descendants().Any(element => element.Name.LocalName is "script" or "image" or "use" or "foreignObject")
            || root.DescendantsAndSelf().Attributes().Any(attribute => attribute.Name.LocalName.StartsWith("on", StringComparison.OrdinalIgnoreCase)
                || attribute.Name.LocalName == "href"))
            throw new InvalidDataException("SVG signatures cannot contain active or external content.");
        // This check runs before the recursive Collect walk, so the recursion depth of that walk
        // is bounded.
        if (NestsDeeperThan(root, MaxDepth))
            throw new InvalidDataException("The SVG signature is nested too deeply to import.");

        // minX and minY become a translation to the origin in the root style; width and height
        // feed the paper test.
        var (minX, minY, width, height) = ViewBox(root);
        // Collects every non-blank d attribute from every path element anywhere in the tree. This
        // includes paths inside skipped or hidden elements, and they are stored as raw text
        // without any transform.
        var keptLegacyPaths = root.Descendants()
            .Where(element => element.Name.LocalName == "path")
            .Select(element => (string?)element.Attribute("d"))
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value!)
            .ToArray();
        var shapes = new List<SignatureVector>();
        var segmentCount = 0;
        // The root matrix shifts the viewBox origin to (0,0). Inherit on the root skips its
        // transform attribute because the root has no parent, but it does apply the root's own
        // fill, stroke and opacity.
        var style = Style.Root(VectorTransform.Translate(-minX, -minY)).Inherit(root);
        // The root's children are walked directly, so the container branch in Collect is never
        // entered for the root itself.
        foreach (var child in root.Elements())
            Collect(child, style, (width, height), shapes, ref segmentCount);
        if (shapes.Count == 0)
            throw new InvalidDataException("The SVG signature does not contain any visible paths or shapes.");
        // The original file text is returned along with the canvas size and both path collections.
        return new SvgSignatureDocument(text, width, height, Array.AsReadOnly(keptLegacyPaths), shapes.AsReadOnly());
    }

    /// <summary>
    /// Elements that never paint directly. They are skipped together with their whole subtree.
    /// </summary>
    private static bool IsSkipped(string name) => name is
        "defs" or "mask" or "desc" or "text" or "clipPath" or "metadata" or "symbol" or "marker"
        or "filter" or "pattern" or "linearGradient" or "radialGradient" or "style" or "title";

    /// <summary>
    /// Iterative depth-first walk with an explicit stack, so very deep input cannot overflow the
    /// call stack here. The walk stops at the first element deeper than the limit.
    /// </summary>
    private static bool NestsDeeperThan(XElement root, int limit)
    {
        var stack = new Stack<(XElement Element, int Depth)>();
        stack.Push((root, 0));
        while (stack.Count > 0)
        {
            var (element, depth) = stack.Pop();
            if (depth > limit)
                return true;
            foreach (var child in element.Elements())
                stack.Push((child, depth + 1));
        }
        return false;
    }

    /// <summary>
    /// Recursive walk that appends one SignatureVector for each visible painted shape. The style is
    /// inherited before the container test, so attributes on a group reach all of its children.
    /// </summary>
    private static void Collect(XElement element, Style parent, (double Width, double Height) canvas,
        List<SignatureVector> shapes, ref int segmentCount)
    {
        var name = element.Name.LocalName;
        if (IsSkipped(name))
            return;
        // Once any ancestor sets display none or visibility hidden, Hidden stays true for every
        // descendant.
        var style = parent.Inherit(element);
        if (style.Hidden)
            return;
        if (name is "g" or "svg" or "a" or "switch")
        {
            foreach (var child in element.Elements())
                Collect(child, style, canvas, shapes, ref segmentCount);
            return;
        }

        // Unknown element names, empty path data and zero-size shapes yield null or an empty list,
        // and they add nothing to the count.
        var local = Outline(element, name);
        if (local is null || local.Count == 0)
            return;
        segmentCount += local.Count;
        if (segmentCount > MaxSegments)
            throw new InvalidDataException("The SVG signature is too detailed to import.");

        // A line gets no fill even if one is inherited, so it can only be drawn through its
        // stroke.
        var fill = name == "line" ? null : style.Fill;
        // A stroke with zero width is dropped, and Stroke itself returns null when the combined
        // opacity makes the alpha zero.
        var stroke = style.StrokeWidth > 0 ? style.Stroke : null;
        if (fill is null && stroke is null)
            return;
        // A paper-sized background rectangle would capture the whole page; the signature is the
        // ink drawn on it, and importing the background would erase the PDF behind it.
        if (stroke is null && IsPaper(name, fill, local, style.Matrix, canvas))
            return;
        // The outline is transformed into canvas coordinates here. The stroke width is scaled by
        // the matrix's LengthScale so that line thickness follows the transforms above it.
        shapes.Add(new SignatureVector
        {
            Data = SvgPathData.Format(SvgPathData.Transform(local, style.Matrix)),
            Fill = fill,
            Stroke = stroke,
            StrokeWidth = style.StrokeWidth * style.Matrix.LengthScale,
            EvenOdd = style.EvenOdd,
            LineCap = style.LineCap,
            LineJoin = style.LineJoin
        });
    }

    /// <summary>
    /// Treats an element as background paper only when it is a rect whose fill RGB is exactly
    /// white, at any alpha, and whose transformed bounding box covers at least 90% of the canvas
    /// area.
    /// </summary>
    private static bool IsPaper(string name, uint? fill, List<VectorSegment> outline,
        VectorTransform matrix, (double Width, double Height) canvas)
    {
        if (name != "rect" || fill is not { } color || (color & 0x00FFFFFF) != 0x00FFFFFF)
            return false;
        // ClosePath segments are excluded because their coordinates are not points of the shape. A
        // rect outline always has four real corners, so Min and Max see a non-empty list.
        var transformed = SvgPathData.Transform(outline, matrix)
            .Where(s => s.Verb != VectorVerb.Close).ToList();
        var left = transformed.Min(s => s.X);
        var right = transformed.Max(s => s.X);
        var top = transformed.Min(s => s.Y);
        var bottom = transformed.Max(s => s.Y);
        // For a 200 by 100 canvas the threshold is 20000 * 0.9 = 18000, so a 190 by 100 white rect
        // (19000) is discarded.
        return (right - left) * (bottom - top) >= canvas.Width * canvas.Height * 0.9;
    }

    /// <summary>
    /// Builds untransformed segments in the element's own coordinates. Missing numeric attributes
    /// read as 0 through ParseLength.
    /// </summary>
    private static List<VectorSegment>? Outline(XElement element, string name)
    {
        double Attr(string attribute) => ParseLength((string?)element.Attribute(attribute));
        try
        {
            switch (name)
            {
                case "path":
                    var data = (string?)element.Attribute("d");
                    return string.IsNullOrWhiteSpace(data) ? null : SvgPathData.Parse(data);
                case "rect":
                    // The rectangle is traced clockwise from (x, y) in SVG's y-down space and then
                    // closed. A width or height of zero or less draws nothing.
                    double x = Attr("x"), y = Attr("y"), width = Attr("width"), height = Attr("height");
                    if (width <= 0 || height <= 0)
                        return null;
                    return
                    [
                        VectorSegment.MoveTo(x, y),
                        VectorSegment.LineTo(x + width, y),
                        VectorSegment.LineTo(x + width, y + height),
                        VectorSegment.LineTo(x, y + height),
                        VectorSegment.ClosePath
                    ];
                case "circle":
                    double cr = Attr("r");
                    return cr <= 0 ? null : Ellipse(Attr("cx"), Attr("cy"), cr, cr);
                case "ellipse":
                    double erx = Attr("rx"), ery = Attr("ry");
                    return erx <= 0 || ery <= 0 ? null : Ellipse(Attr("cx"), Attr("cy"), erx, ery);
                case "line":
                    return
                    [
                        VectorSegment.MoveTo(Attr("x1"), Attr("y1")),
                        VectorSegment.LineTo(Attr("x2"), Attr("y2"))
                    ];
                case "polygon":
                case "polyline":
                    // Separators are commas and whitespace, so "0,0 10,0 10,10" gives six numbers:
                    // MoveTo(0,0), LineTo(10,0), LineTo(10,10).
                    var points = ((string?)element.Attribute("points") ?? "")
                        .Split([',', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                        .Select(ParseNumber)
                        .ToArray();
                    // Fewer than four numbers means fewer than two points, so nothing is drawn. An
                    // odd trailing number is ignored by the loop bound.
                    if (points.Length < 4)
                        return null;
                    var outline = new List<VectorSegment> { VectorSegment.MoveTo(points[0], points[1]) };
                    for (var offset = 2; offset + 1 < points.Length; offset += 2)
                        outline.Add(VectorSegment.LineTo(points[offset], points[offset + 1]));
                    if (name == "polygon")
                        outline.Add(VectorSegment.ClosePath);
                    return outline;
                default:
                    return null;
            }
        }
        catch (FormatException exception)
        {
            // A FormatException raised while building the outline is rethrown as
            // InvalidDataException, so callers only need to handle one exception type.
            throw new InvalidDataException($"The SVG signature contains invalid shape data. {exception.Message}", exception);
        }
    }

    /// <summary>
    /// Approximates the ellipse with four cubic curves. It starts at the rightmost point (cx + rx,
    /// cy) and passes through the bottom, left and top points in y-down coordinates.
    /// </summary>
    private static List<VectorSegment> Ellipse(double cx, double cy, double rx, double ry)
    {
        // The usual Bézier handle ratio for approximating a quarter arc; it is scaled separately
        // by each radius.
        const double k = 0.5522847498307936;
        var kx = rx * k;
        var ky = ry * k;
        return
        [
            VectorSegment.MoveTo(cx + rx, cy),
            VectorSegment.CubicTo(cx + rx, cy + ky, cx + kx, cy + ry, cx, cy + ry),
            VectorSegment.CubicTo(cx - kx, cy + ry, cx - rx, cy + ky, cx - rx, cy),
            VectorSegment.CubicTo(cx - rx, cy - ky, cx - kx, cy - ry, cx, cy - ry),
            VectorSegment.CubicTo(cx + kx, cy - ry, cx + rx, cy - ky, cx + rx, cy),
            VectorSegment.ClosePath
        ];
    }

    /// <summary>
    /// Prefers a viewBox of exactly four numbers with a positive width and height; for example "0 0
    /// 300 100" gives (0, 0, 300, 100). Otherwise it falls back to the width and height attributes
    /// with origin (0, 0), and throws if either one is missing or not positive.
    /// </summary>
    private static (double MinX, double MinY, double Width, double Height) ViewBox(XElement root)
    {
        var viewBox = (string?)root.Attribute("viewBox");
        if (!string.IsNullOrWhiteSpace(viewBox))
        {
            var numbers = viewBox.Split([',', ' '], StringSplitOptions.RemoveEmptyEntries).Select(ParseNumber).ToArray();
            if (numbers.Length == 4 && numbers[2] > 0 && numbers[3] > 0)
                return (numbers[0], numbers[1], numbers[2], numbers[3]);
        }
        var width = ParseLength((string?)root.Attribute("width"));
        var height = ParseLength((string?)root.Attribute("height"));
        if (width <= 0 || height <= 0)
            throw new InvalidDataException("The SVG signature requires a positive viewBox or size.");
        return (0, 0, width, height);
    }

    /// <summary>
    /// Reads the leading numeric part of a length and ignores any unit, so "12px" and "12mm" both
    /// give 12. A blank value or one with no leading number gives 0.
    /// </summary>
    private static double ParseLength(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return 0;
        value = value.Trim();
        var end = 0;
        // Scanning stops at the first character that cannot belong to a number. A prefix such as
        // "1e" still reaches ParseNumber and throws there.
        while (end < value.Length && (char.IsDigit(value[end]) || value[end] is '.' or '-' or '+' or 'e' or 'E'))
            end++;
        return end == 0 ? 0 : ParseNumber(value[..end]);
    }

    /// <summary>
    /// Parses with the invariant culture so that a decimal point works regardless of locale. Values
    /// that are non-finite or unparsable throw InvalidDataException.
    /// </summary>
    private static double ParseNumber(string value)
    {
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number) || !double.IsFinite(number))
            throw new InvalidDataException("The SVG signature contains an invalid dimension.");
        return number;
    }

    /// <summary>
    /// Merges presentation attributes with style declarations into one case-insensitive table.
    /// Declarations are added last, so style wins over an attribute of the same name.
    /// </summary>
    private static Dictionary<string, string> Properties(XElement element)
    {
        var properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var attribute in element.Attributes())
        {
            // Attributes in a namespace are skipped, so prefixed attributes never become style
            // properties.
            if (attribute.Name.NamespaceName.Length == 0)
                properties[attribute.Name.LocalName] = attribute.Value.Trim();
        }
        if ((string?)element.Attribute("style") is { } style)
        {
            foreach (var declaration in style.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = declaration.IndexOf(':');
                if (separator <= 0)
                    continue;
                // "!important" is removed without any priority effect. A declaration without a
                // name before the colon is ignored.
                var value = declaration[(separator + 1)..].Replace("!important", "", StringComparison.OrdinalIgnoreCase).Trim();
                properties[declaration[..separator].Trim()] = value;
            }
        }
        return properties;
    }

    /// <summary>
    /// Scales the paint's own alpha by the opacity and returns null when the result is fully
    /// transparent. For example, 0xFF0000FF at opacity 0.5 gives 0x800000FF.
    /// </summary>
    private static uint? WithAlpha(uint? color, double opacity)
    {
        if (color is not { } paint)
            return null;
        var alpha = (paint >> 24) / 255.0 * Math.Clamp(opacity, 0, 1);
        if (alpha <= 0)
            return null;
        return ((uint)Math.Round(alpha * 255) << 24) | (paint & 0x00FFFFFF);
    }

    /// <summary>
    /// Accepts a plain number or a percentage and clamps it to 0..1, so "50%" gives 0.5 and "2"
    /// gives 1. A missing or unparsable value returns the fallback.
    /// </summary>
    private static double Fraction(string? value, double fallback)
    {
        if (value is null)
            return fallback;
        var percent = value.EndsWith('%');
        return double.TryParse(percent ? value[..^1] : value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
               && double.IsFinite(number)
            ? Math.Clamp(percent ? number / 100 : number, 0, 1)
            : fallback;
    }

    /// <summary>
    /// Returns the fallback only when ParseLength throws. Text with no leading digits still yields
    /// 0, not the fallback.
    /// </summary>
    private static double SafeLength(string? value, double fallback)
    {
        try
        {
            return ParseLength(value);
        }
        catch (InvalidDataException)
        {
            return fallback;
        }
    }

    /// <summary>
    /// Resolves a fill or stroke value. "none" gives null, currentColor gives the inherited colour,
    /// and anything that cannot be parsed paints black instead of disappearing.
    /// </summary>
    private static uint? Paint(string value, uint currentColor)
    {
        value = value.Trim();
        if (value.Equals("none", StringComparison.OrdinalIgnoreCase))
            return null;
        // Gradients and patterns are never resolved. A fallback colour written after the url
        // reference is used if present; otherwise the result is black.
        if (value.StartsWith("url(", StringComparison.OrdinalIgnoreCase))
        {
            var close = value.IndexOf(')');
            var fallback = close < 0 ? "" : value[(close + 1)..].Trim();
            return fallback.Length > 0 ? Paint(fallback, currentColor) : Black;
        }
        if (value.Equals("currentColor", StringComparison.OrdinalIgnoreCase))
            return currentColor;
        return ParseColor(value) ?? Black;
    }

    /// <summary>
    /// Returns an ARGB value, or null when the text is not a recognised colour. Callers decide what
    /// null means.
    /// </summary>
    internal static uint? ParseColor(string value)
    {
        value = value.Trim().ToLowerInvariant();
        if (value.StartsWith('#'))
        {
            var hex = value[1..];
            // Short forms double each digit, so "#abc" becomes "aabbcc". Eight-digit values are
            // read as RRGGBBAA and rotated to ARGB: "#ff000080" becomes 0x80FF0000.
            if (hex.Length is 3 or 4)
                hex = string.Concat(hex.Select(c => new string(c, 2)));
            return hex.Length is not (6 or 8)
                || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value32)
                ? null
                : hex.Length == 6 ? Black | value32 : (value32 >> 8) | ((value32 & 255) << 24);
        }
        if (value.StartsWith("rgb", StringComparison.Ordinal))
        {
            var open = value.IndexOf('(');
            var close = value.IndexOf(')');
            if (open < 0 || close < open)
                return null;
            // Splits on commas, spaces and slashes, so both the comma form and the space-and-slash
            // form give three or four parts. rgba is matched by the same "rgb" prefix.
            var parts = value[(open + 1)..close].Split([',', ' ', '/'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 3)
                return null;
            uint Channel(string part)
            {
                var percent = part.EndsWith('%');
                var number = double.TryParse(percent ? part[..^1] : part, NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
                // Percentages scale by 2.55, so "50%" becomes 127.5, which rounds to 128.
                // Unparsable parts count as 0, and every channel is clamped to 0..255.
                return (uint)Math.Clamp(Math.Round(percent ? number * 2.55 : number), 0, 255);
            }
            // A fourth part is an alpha fraction or percentage; without one the colour is opaque.
            var alpha = parts.Length > 3 ? (uint)Math.Round(Fraction(parts[3], 1) * 255) : 255;
            return (alpha << 24) | (Channel(parts[0]) << 16) | (Channel(parts[1]) << 8) | Channel(parts[2]);
        }
        return NamedColors.TryGetValue(value, out var named) ? named : null;
    }

    /// <summary>
    /// Parses a transform list of name(args) items from left to right. An unknown name, a wrong
    /// number of arguments or a missing ")" throws InvalidDataException.
    /// </summary>
    private static VectorTransform ParseTransform(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
            return VectorTransform.Identity;
        var result = VectorTransform.Identity;
        var position = 0;
        while (true)
        {
            var open = text.IndexOf('(', position);
            if (open < 0)
                break;
            var close = text.IndexOf(')', open);
            if (close < 0)
                throw new InvalidDataException("The SVG signature contains an invalid transform.");
            // The name is the text between the end of the previous item and "(", with separators
            // trimmed.
            var name = text[position..open].Trim([' ', ',', '\t', '\r', '\n']);
            var numbers = text[(open + 1)..close]
                .Split([',', ' ', '\t', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
                .Select(ParseNumber).ToArray();
            double Arg(int index, double fallback) => index < numbers.Length ? numbers[index] : fallback;
            double Radians(double degrees) => degrees * Math.PI / 180.0;
            // translate defaults ty to 0, scale with one argument scales both axes by it, and
            // rotate defaults its centre to (0, 0). skewX and skewY take exactly one angle in
            // degrees.
            var local = name switch
            {
                "matrix" when numbers.Length == 6
                    => new VectorTransform(numbers[0], numbers[1], numbers[2], numbers[3], numbers[4], numbers[5]),
                "translate" when numbers.Length >= 1 => VectorTransform.Translate(numbers[0], Arg(1, 0)),
                "scale" when numbers.Length >= 1 => VectorTransform.Scale(numbers[0], Arg(1, numbers[0])),
                "rotate" when numbers.Length >= 1 => Rotate(Radians(numbers[0]), Arg(1, 0), Arg(2, 0)),
                "skewX" when numbers.Length == 1 => new VectorTransform(1, 0, Math.Tan(Radians(numbers[0])), 1, 0, 0),
                "skewY" when numbers.Length == 1 => new VectorTransform(1, Math.Tan(Radians(numbers[0])), 0, 1, 0, 0),
                _ => throw new InvalidDataException("The SVG signature contains an invalid transform.")
            };
            result = result.After(local);
            position = close + 1;
        }
        return result;
    }

    /// <summary>
    /// Rotation about (cx, cy) is built by translating the centre to the origin, rotating, and
    /// translating back.
    /// </summary>
    private static VectorTransform Rotate(double radians, double cx, double cy)
    {
        var cos = Math.Cos(radians);
        var sin = Math.Sin(radians);
        return VectorTransform.Translate(cx, cy)
            .After(new VectorTransform(cos, sin, -sin, cos, 0, 0))
            .After(VectorTransform.Translate(-cx, -cy));
    }

    /// <summary>
    /// A small set of named colours, looked up with lowercase keys because ParseColor lowercases
    /// its input first. Any name not listed here makes ParseColor return null.
    /// </summary>
    private static readonly Dictionary<string, uint> NamedColors = new(StringComparer.Ordinal)
    {
        ["black"] = 0xFF000000, ["white"] = 0xFFFFFFFF, ["gray"] = 0xFF808080,
        ["grey"] = 0xFF808080, ["darkgray"] = 0xFFA9A9A9, ["darkgrey"] = 0xFFA9A9A9,
        ["dimgray"] = 0xFF696969, ["dimgrey"] = 0xFF696969, ["silver"] = 0xFFC0C0C0,
        ["blue"] = 0xFF0000FF, ["navy"] = 0xFF000080, ["darkblue"] = 0xFF00008B,
        ["mediumblue"] = 0xFF0000CD, ["royalblue"] = 0xFF4169E1, ["midnightblue"] = 0xFF191970,
        ["steelblue"] = 0xFF4682B4, ["red"] = 0xFFFF0000, ["darkred"] = 0xFF8B0000,
        ["maroon"] = 0xFF800000, ["green"] = 0xFF008000, ["darkgreen"] = 0xFF006400,
        ["purple"] = 0xFF800080, ["indigo"] = 0xFF4B0082, ["brown"] = 0xFFA52A2A,
        ["transparent"] = 0x00000000
    };

    /// <summary>
    /// Immutable inherited state for one element. LineCap is 0 butt, 1 round, 2 square; LineJoin is
    /// 0 miter, 1 round, 2 bevel. Opacity is the product of the opacity values down the ancestor
    /// chain.
    /// </summary>
    private sealed record Style(
        VectorTransform Matrix,
        uint? FillPaint,
        uint? StrokePaint,
        double StrokeWidth,
        bool EvenOdd,
        int LineCap,
        int LineJoin,
        double FillOpacity,
        double StrokeOpacity,
        double Opacity,
        uint CurrentColor,
        bool Hidden)
    {
        /// <summary>
        /// SVG-like defaults: black fill, no stroke, width 1, nonzero fill rule, full opacity, and
        /// currentColor black.
        /// </summary>
        internal static Style Root(VectorTransform matrix)
            => new(matrix, Black, null, 1, false, 0, 0, 1, 1, 1, Black, false);

        /// <summary>
        /// The effective fill combines fill-opacity with the accumulated group opacity.
        /// </summary>
        internal uint? Fill => WithAlpha(FillPaint, FillOpacity * Opacity);

        internal uint? Stroke => WithAlpha(StrokePaint, StrokeOpacity * Opacity);

        internal Style Inherit(XElement element)
        {
            var values = Properties(element);
            // A value of "inherit" is treated as absent, so the parent's value is kept.
            static string? Get(string key, ref Dictionary<string, string> table)
                => table.TryGetValue(key, out var value) && value != "inherit" ? value : null;
            // The root's own transform attribute is never applied. Every other element composes
            // its transform with the parent matrix.
            var matrix = element.Parent is null
                ? Matrix
                : Matrix.After(ParseTransform((string?)element.Attribute("transform")));
            // The color property is resolved first, so currentColor in this element's fill or
            // stroke uses the new value; an unparsable color keeps the inherited one.
            var currentColor = Get("color", ref values) is { } c && ParseColor(c) is { } color
                ? color : CurrentColor;
            // Each property not set on the element is copied from the parent. fill-opacity and
            // stroke-opacity replace the parent's value, while opacity multiplies into it.
            return new Style(
                matrix,
                Get("fill", ref values) is { } fill ? Paint(fill, currentColor) : FillPaint,
                Get("stroke", ref values) is { } stroke ? Paint(stroke, currentColor) : StrokePaint,
                Get("stroke-width", ref values) is { } width ? Math.Max(0, SafeLength(width, StrokeWidth)) : StrokeWidth,
                Get("fill-rule", ref values) is { } rule ? rule == "evenodd" : EvenOdd,
                Get("stroke-linecap", ref values) switch { "round" => 1, "square" => 2, "butt" => 0, _ => LineCap },
                Get("stroke-linejoin", ref values) switch { "round" => 1, "bevel" => 2, "miter" => 0, _ => LineJoin },
                Fraction(Get("fill-opacity", ref values), FillOpacity),
                Fraction(Get("stroke-opacity", ref values), StrokeOpacity),
                Opacity * Fraction(Get("opacity", ref values), 1),
                currentColor,
                Hidden || (Get("display", ref values) is "none")
                || (Get("visibility", ref values) is "hidden" or "collapse"));
        }
    }
}
