using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace KillerPDF.Controls
{
    // A mosaic spray motif, composed per pane so that the pattern lines up
    // across all panes of a window.
    internal static class TrashPolkaMotif
    {
        // The motif's natural box.
        internal const double Width = 340;
        internal const double Height = 210;

        internal const double ChromeTop = 24;
        internal const double ChromeSide = 52;
        internal const double ChromeOpacity = 0.18;

        internal const double MotifScale = 1.4;

        // Paints the pane on a solid ground, with the motif placed as if it
        // spanned the whole window. anchorRight pins the motif's right edge to
        // the window's right edge.
        internal static DrawingBrush Compose(Color baseColor, Drawing motif, Rect paneInWindow, Size window, bool anchorRight = false, double opacity = 1, double? scale = null)
        {
            double motifScale = scale ?? MotifScale;
            // With anchorRight, the motif's scaled width is subtracted from the window width. At
            // the default scale, 340 * 1.4 = 476, so a 1000-wide window puts the motif's left edge
            // at 524.
            double motifLeft = anchorRight ? window.Width - (Width * motifScale) : 0;
            var paneRect = new Rect(0, 0, paneInWindow.Width, paneInWindow.Height);
            var solid = new SolidColorBrush(baseColor);
            solid.Freeze();
            // The plate is clipped to the pane, so a motif wider than the pane never paints
            // outside it.
            var plate = new DrawingGroup { ClipGeometry = new RectangleGeometry(paneRect) };
            plate.Children.Add(new GeometryDrawing(solid, null, new RectangleGeometry(paneRect)));

            var drawing = new DrawingGroup
            {
                Transform = new MatrixTransform(motifScale, 0, 0, motifScale, motifLeft - paneInWindow.X, -paneInWindow.Y),
                Opacity = opacity
            };
            drawing.Children.Add(motif);
            plate.Children.Add(drawing);

            // Absolute viewbox and viewport equal to the pane rect, with no stretch, keep one
            // drawing unit equal to one pane pixel, so the offsets computed above stay exact.
            var brush = new DrawingBrush(plate)
            {
                Stretch = Stretch.None,
                AlignmentX = System.Windows.Media.AlignmentX.Left,
                AlignmentY = System.Windows.Media.AlignmentY.Top,
                ViewportUnits = BrushMappingMode.Absolute,
                Viewport = paneRect,
                ViewboxUnits = BrushMappingMode.Absolute,
                Viewbox = paneRect
            };
            // The brush is frozen only when the motif is frozen; freezing a group that holds an
            // unfrozen child would throw. Build always returns a frozen group.
            if (motif.IsFrozen)
            {
                brush.Freeze();
            }
            return brush;
        }

        // Builds the frozen motif for a layout; each layout has its own seed.
        internal static DrawingGroup Build(TrashPolkaLayout layout, Color accent)
        {
            // Each layout gets a fixed seed (FullSleeve 21, Chrome 37, others 3), so its pattern
            // repeats exactly across panes and runs. Changing a seed or reordering draw calls
            // reshuffles every random choice after that point.
            var canvas = new Canvas(accent, layout == TrashPolkaLayout.FullSleeve ? 21 : layout == TrashPolkaLayout.Chrome ? 37 : 3).Framed();
            if (layout == TrashPolkaLayout.Chrome)
            {
                // Tiny hexes with a halftone corner and right margin.
                canvas.Hexes(6, 6, 3, 11, 8.5, 0.1);
                canvas.Halftone(3, 150, 5, 6, 10, 4.4, 0.7);
                canvas.Halftone(46, 4, 26, 2, 11, 3.6, 0.12);
                canvas.Slash("M120,2 L230,2 L222,16 L112,16 Z", 0.5);
                canvas.Group.Freeze();
                return canvas.Group;
            }

            if (layout == TrashPolkaLayout.FullSleeve)
            {
                // A halftone field, hexes, a crosshair and two slashes.
                canvas.Halftone(0, 0, 10, 20, 11, 4.6, 0.42);
                canvas.Hexes(228, 12, 6, 10, 13, 0.12);
                canvas.Linework(292, 178, 30);
                canvas.Slash("M0,120 L120,60 L130,70 L0,140 Z", 0.6);
                canvas.Slash("M250,0 L340,0 L340,14 L232,24 Z", 0.5);
            }
            else
            {
                // A halftone fading toward the right, hexes, a crosshair and a slash.
                canvas.Halftone(250, 20, 8, 12, 11, 4.4, 0.45);
                canvas.Hexes(215, 95, 5, 5, 13, 0.3);
                canvas.Linework(50, 170, 30);
                canvas.Slash("M140,0 L220,0 L110,40 L95,40 Z", 0.55);
            }

            canvas.Group.Freeze();
            return canvas.Group;
        }

        private static readonly Color Ink = Color.FromRgb(5, 5, 5);
        private static readonly Color Bone = Color.FromRgb(237, 232, 223);
        private static readonly Color CellEdge = Color.FromRgb(58, 58, 58);

        // A small builder for frozen drawings: solid filled cells, outlined
        // hexes, flat stamped geometry.
        private sealed class Canvas
        {
            private readonly Color _accent;

            internal readonly DrawingGroup Group;
            private int _seed;

            public Canvas(Color accent, int seed)
            {
                _accent = accent;
                Group = new DrawingGroup();
                _seed = seed;
            }

            // The artwork box, clipped to its native size; Compose places it
            // on the pane's ground.
            public Canvas Framed()
            {
                var frame = new RectangleGeometry(new Rect(0, 0, Width, Height));
                frame.Freeze();
                // The transparent rectangle gives the group full Width x Height bounds even where
                // no artwork reaches the edges. Without it, the bounds shrink to the artwork and
                // the placement shifts.
                Group.Children.Add(new GeometryDrawing(Brushes.Transparent, null, frame));
                Group.ClipGeometry = frame;
                return this;
            }

            private double Next()
            {
                // Linear congruential step kept in long so seed*9301 cannot overflow int; the
                // modulus keeps _seed in 0..233279, so Next returns a value in [0, 1). The same
                // seed always yields the same sequence, so a layout's motif is identical on every
                // build.
                _seed = (int)(((_seed * 9301L) + 49297L) % 233280);
                return _seed / 233280.0;
            }

            private static Brush Solid(Color color, double opacity = 1)
            {
                var brush = new SolidColorBrush(color) { Opacity = opacity };
                brush.Freeze();
                return brush;
            }

            private void Add(Geometry geometry, Brush fill, Pen pen = null)
            {
                geometry.Freeze();
                Group.Children.Add(new GeometryDrawing(fill, pen, geometry));
            }

            // A frozen pen of the given colour, width and opacity.
            private static Pen Stroke(Color color, double thickness, double opacity = 1)
            {
                var pen = new Pen(Solid(color, opacity), thickness);
                pen.Freeze();
                return pen;
            }

            private static StreamGeometry Hexagon(double cx, double cy, double r)
            {
                var geometry = new StreamGeometry();
                using (StreamGeometryContext context = geometry.Open())
                {
                    for (var i = 0; i < 6; i++)
                    {
                        var angle = (Math.PI / 3 * i) + (Math.PI / 6);
                        var point = new Point(cx + (r * Math.Cos(angle)), cy + (r * Math.Sin(angle)));
                        if (i == 0) context.BeginFigure(point, true, true);
                        else context.LineTo(point, true, false);
                    }
                }
                return geometry;
            }

            // Grid of pointy-top hexes: a fraction are dropped, a fraction are
            // filled with the accent, a fraction get an inner ring or a dot.
            internal void Hexes(double ox, double oy, int cols, int rows, double r, double skip)
            {
                var visorBlobs = new List<(Geometry Geometry, Point Head)>();
                var hexW = r * Math.Sqrt(3);
                for (var row = 0; row < rows; row++)
                {
                    for (var col = 0; col < cols; col++)
                    {
                        // Next is drawn for every cell, skipped or not, so skip changes which
                        // cells show while the grid positions stay put.
                        if (Next() < skip) continue;
                        // Odd rows move half a hex width to the right and rows step 1.5 r down, so
                        // pointy-top hexes interlock. Example: r 13 gives a width of about 22.5
                        // and a row pitch of 19.5.
                        var cx = ox + (col * hexW) + ((row % 2) * hexW / 2.0);
                        var cy = oy + (row * r * 1.5);
                        // One roll picks the cell's decoration: below 0.07 accent fill, 0.07 to
                        // 0.3 inner ring, 0.3 to 0.4 accent dot, 0.4 to 0.45 bone dot. Values
                        // exactly on a boundary, and 0.45 and up, get no extra decoration.
                        var roll = Next();
                        if (roll < 0.07)
                        {
                            Add(Hexagon(cx, cy, r - 1.2), Solid(_accent), Stroke(Ink, 1.5));
                        }
                        else
                        {
                            Add(Hexagon(cx, cy, r - 1.2), Solid(Ink), Stroke(CellEdge, 1));
                        }

                        if (roll > 0.07 && roll < 0.3)
                        {
                            Add(Hexagon(cx, cy, r * 0.55), null, Stroke(Bone, 1.6));
                            // About 60% of ringed hexes grow a bone line
                            // reaching down and to the right, ending in a dot.
                            if (Next() < 0.6)
                            {
                                var blob = new StreamGeometry();
                                using (StreamGeometryContext context = blob.Open())
                                {
                                    context.BeginFigure(new Point(cx + (r * 0.45), cy + (r * 0.25)), false, false);
                                    context.LineTo(new Point(cx + (r * 1.35), cy + (r * 0.75)), true, false);
                                    context.LineTo(new Point(cx + (r * 1.35), cy + (r * 1.85)), true, false);
                                }
                                visorBlobs.Add((blob, new Point(cx + (r * 1.35), cy + (r * 1.85))));
                            }
                        }
                        else if (roll > 0.3 && roll < 0.4)
                        {
                            Add(new EllipseGeometry(new Point(cx, cy), r * 0.22, r * 0.22), Solid(_accent));
                        }
                        else if (roll > 0.4 && roll < 0.45)
                        {
                            Add(new EllipseGeometry(new Point(cx, cy), r * 0.22, r * 0.22), Solid(Bone));
                        }
                    }
                }

                // The ring lines are drawn after every cell so that neighbouring hexes added later
                // cannot cover them.
                foreach (var (geometry, head) in visorBlobs)
                {
                    // MotifScale is used here as the stroke width, so the line is 1.4 units wide.
                    Add(geometry, null, Stroke(Bone, MotifScale, 0.75));
                    Add(new EllipseGeometry(head, 2, 2), Solid(Bone));
                }
            }

            // A regular grid of dots, each smaller than the last, fading toward
            // one side.
            internal void Halftone(double ox, double oy, int cols, int rows, double step, double largest, double fade)
            {
                for (var row = 0; row < rows; row++)
                {
                    for (var col = 0; col < cols; col++)
                    {
                        // Radius shrinks by fade per column and by 0.05 per row of distance from
                        // the middle row. Example: largest 4.4, fade 0.45, column 5 gives about
                        // 2.15, before the row term.
                        var radius = largest - (col * fade) - (Math.Abs(row - (rows / 2.0)) * 0.05);
                        // Dots of radius 0.4 or less are skipped rather than drawn, so a strong
                        // fade simply ends the field early.
                        if (radius <= 0.4) continue;
                        Add(new EllipseGeometry(new Point(ox + (col * step) + ((row % 2) * step / 2.0), oy + (row * step)), radius, radius), Solid(_accent));
                    }
                }
            }

            // A splatter around its epicenter: a pooled blotch with rays
            // shooting off and drops scattered further out.
            internal void Spatter(double cx, double cy, int drops, double spread, double largest, bool ink)
            {
                var brush = Solid(ink ? Ink : _accent, 0.85);
                var poolRadius = largest * 3.2;

                // The irregular pooled blotch the whole blast sits on: a
                // wobbling ring, round and solid, reading as ink caught on an
                // uneven surface rather than a perfect circle.
                var blotch = new StreamGeometry();
                using (StreamGeometryContext context = blotch.Open())
                {
                    var node = new Point[28];
                    for (var i = 0; i < 28; i++)
                    {
                        var angle = 2 * Math.PI * i / 28;
                        var wobble = 0.72 + (Next() * 0.5);
                        node[i] = new Point(cx + (Math.Cos(angle) * poolRadius * wobble), cy + (Math.Sin(angle) * poolRadius * wobble));
                    }
                    context.BeginFigure(node[0], true, true);
                    // Each node is used as the control point toward the midpoint of it and the
                    // next node, which gives a smooth closed outline. i runs to 28 with i % 28 so
                    // that the last segment wraps back to node 0.
                    for (var i = 1; i <= 28; i++)
                    {
                        var prev = node[i - 1];
                        var cur = node[i % 28];
                        context.QuadraticBezierTo(prev, new Point((prev.X + cur.X) / 2, (prev.Y + cur.Y) / 2), true, true);
                    }
                }
                Add(blotch, brush);

                // Rays shooting off the blotch in random directions, each a
                // tapered stem with a teardrop at its tip.
                var rays = 5 + (int)(Next() * 4);
                for (var ray = 0; ray < rays; ray++)
                {
                    var rayAngle = Next() * 2 * Math.PI;
                    var stemStart = poolRadius * 0.6;
                    var rayLen = poolRadius * (1.3 + (Next() * 1.5));
                    var halfWidth = poolRadius * (0.24 + (Next() * 0.2));

                    var outward = new Vector(Math.Cos(rayAngle), Math.Sin(rayAngle));
                    var sideways = new Vector(-outward.Y, outward.X);
                    var rayBack = new Point(cx, cy) + (outward * stemStart);
                    var rayTip = new Point(cx, cy) + (outward * rayLen);
                    var stem = new StreamGeometry();
                    using (StreamGeometryContext context = stem.Open())
                    {
                        context.BeginFigure(rayBack + (sideways * halfWidth), true, true);
                        context.LineTo(rayTip, true, true);
                        context.LineTo(rayBack - (sideways * halfWidth), true, true);
                    }
                    Add(stem, brush);
                    Add(Teardrop(rayTip + (outward * halfWidth * 0.8), outward, halfWidth * 1.4), brush);
                }

                // A scatter of round spit drops further out, dense near the
                // pool, sparse and small at the long reach.
                for (var i = 0; i < drops; i++)
                {
                    var angle = Next() * 2 * Math.PI;
                    var dist = (poolRadius * 1.2) + (Next() * spread);
                    // Drops shrink linearly toward the outer edge of their reach and are never
                    // smaller than 0.4 in radius.
                    var radius = Math.Max(0.4, largest * (1 - (dist / ((poolRadius * 1.2) + spread))) * (0.4 + (Next() * 0.7)));
                    var outward = new Vector(Math.Cos(angle), Math.Sin(angle));
                    var head = new Point(cx, cy) + (outward * dist);

                    // Only drops beyond twice the pool radius can become teardrops. Next is called
                    // only when that distance test passes, so the number of draws depends on the
                    // layout.
                    Add(dist > poolRadius * 2 && Next() < 0.5
                        ? Teardrop(head, outward, radius)
                        : new EllipseGeometry(head, radius, radius), brush);
                }
            }

            // Curved spit blob pointed outward at `head`, a filled round nose
            // tapering smoothly to a soft rear tip.
            private static Geometry Teardrop(Point head, Vector direction, double radius)
            {
                var sideways = new Vector(-direction.Y, direction.X);
                var geometry = new StreamGeometry();
                using (StreamGeometryContext context = geometry.Open())
                {
                    // The tail tip sits 2.4 radii behind the head, and the nose bulges 1 radius
                    // ahead of it.
                    var tip = head - (direction * radius * 2.4);
                    context.BeginFigure(tip, true, true);
                    context.QuadraticBezierTo(head - (direction * radius * 0.6) + (sideways * radius * 1.1), head + (direction * radius), true, true);
                    context.QuadraticBezierTo(head - (direction * radius * 0.6) - (sideways * radius * 1.1), tip, true, true);
                }
                return geometry;
            }

            // A faint crosshair: a hollow circle with a plus and a diagonal
            // through it, inside a triangle.
            internal void Linework(double cx, double cy, double r)
            {
                var pen = Stroke(Bone, 0.7, 0.18);
                Add(new EllipseGeometry(new Point(cx, cy), r, r), null, pen);
                // Invariant formatting keeps the decimal point a period; a culture that uses a
                // comma would break the path syntax.
                Add(Geometry.Parse(FormattableString.Invariant($"M{cx - (r * 1.3)},{cy} L{cx + (r * 1.3)},{cy} M{cx},{cy - (r * 1.3)} L{cx},{cy + (r * 1.3)} M{cx - r},{cy + r} L{cx + (r * 0.9)},{cy - (r * 1.1)}")), null, pen);
                Add(Geometry.Parse(FormattableString.Invariant($"M{cx},{cy - (r * 1.6)} L{cx + (r * 1.4)},{cy + r} L{cx - (r * 1.4)},{cy + r} Z")), null, pen);
            }

            /// <summary>
            /// The path uses the path markup syntax in motif units, meaning the 340 x 210 box
            /// before scaling.
            /// </summary>
            internal void Slash(string path, double opacity)
            {
                Add(Geometry.Parse(path), Solid(_accent, opacity));
            }
        }
    }
}
