using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace KillerPDF.Controls
{
    /// <summary>
    /// The Trash Polka ink, the same motifs as <c>TrashPolkaSplash</c> (hexagon clusters,
    /// drag smears, gauge rings, brush arcs, tattoo panels, screentone dots), laid out over
    /// a whole pane instead of one argument so it can sit behind a list or inside one row.
    ///
    /// Accent-coloured ink goes through shared brushes keyed by alpha and shade, which
    /// <see cref="SetAccent"/> repaints whenever the accent changes.
    /// </summary>
    internal static class TrashPolkaInk
    {
        internal const int WindowSeed = 160;
        internal const int SplitSeed = 161;
        internal const double Scale = 1.25;
        internal const int BackgroundSeed = 162;

        static Color _accent;

        static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;

        /// <summary>
        /// Point the ink at a new accent, repainting the shared brushes.
        /// Nothing is touched when the accent hasn't moved.
        /// </summary>
        internal static void SetAccent(Color accent)
        {
            // The comparison is against the last accent set, so repeated calls with the same
            // colour cost nothing; the first call with default black on a fresh start also returns
            // early, leaving brushes built before it at that colour.
            if (accent == _accent) return;
            _accent = accent;
            // Brushes handed out earlier stay in drawings already made, so repainting them in
            // place recolours those drawings without redrawing; this relies on these brushes never
            // being frozen.
            foreach (var brush in AccentBrushes)
                brush.Value.Color = Shade(accent, brush.Key);
        }

        // The accent, in a normal and a darkened shade, one brush per alpha step.
        static readonly Dictionary<(int Alpha, bool Dark), SolidColorBrush> AccentBrushes = new();

        static SolidColorBrush AccentBrush(double alpha, bool dark)
        {
            // The alpha is clamped to 0..1 and rounded to twentieths, so 0.41 and 0.43 share key 8
            // and one brush; any alpha outside the range lands on 0 or 20.
            var key = ((int)Math.Round(Clamp(alpha, 0, 1) * 20), dark);
            if (!AccentBrushes.TryGetValue(key, out var b))
                AccentBrushes[key] = b = new SolidColorBrush(Shade(_accent, key));
            return b;
        }

        static Color Shade(Color c, (int Alpha, bool Dark) key)
        {
            var f = key.Dark ? 0.55 : 1.0;
            // Key.Alpha runs 0..20, so 20 gives 255 and 8 gives 102; the dark shade scales each
            // channel by 0.55, so a red of 200 becomes 110.
            return Color.FromArgb((byte)(key.Alpha * 255 / 20),
                (byte)(c.R * f), (byte)(c.G * f), (byte)(c.B * f));
        }

        internal static DrawingGroup Draw(Color accent, Size size, int seed)
        {
            // The shared brushes must match this accent before any ink is laid, since Accent hands
            // them out unchanged.
            SetAccent(accent);
            var group = new DrawingGroup();
            using (var dc = group.Open())
            {
                var area = new Rect(0, 0, size.Width, size.Height);
                // A clear fill in every corner: the real background behind shows through,
                // so the surface keeps its own colour instead of going flat.
                dc.DrawRectangle(Brushes.Transparent, null, area);
                // Motifs are placed past the edges on purpose (strokes reach hundreds of pixels
                // out), so the clip keeps them inside the requested size.
                dc.PushClip(new RectangleGeometry(area));
                // The seed fixes every random draw in order, so the same seed and size give the
                // same picture; adding, removing or reordering any R or Next call shifts every
                // motif drawn after it.
                new Ink(dc, accent, seed).Piece(area);
                // Pops the clip pushed above; the push and pop must stay paired inside the open
                // context.
                dc.Pop();
            }
            return group;
        }

        /// <summary>
        /// Same ink, baked once and returned frozen, for drawings nobody is going to repaint.
        /// </summary>
        internal static DrawingGroup DrawFrozen(Color accent, Size size, int seed)
        {
            var group = new DrawingGroup();
            using (DrawingContext dc = group.Open())
            {
                var area = new Rect(0, 0, size.Width, size.Height);
                dc.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, area);
                dc.PushClip(new RectangleGeometry(area));
                // Frozen accent means every accent brush is a fresh frozen copy instead of a
                // shared one, which Freeze below needs; a drawing holding unfrozen shared brushes
                // could not be frozen.
                new Ink(dc, accent, seed, frozenAccent: true).Piece(area);
                dc.Pop();
            }
            // Once frozen the group can be shared across threads and is no longer recoloured by
            // SetAccent.
            group.Freeze();
            return group;
        }

        /// <summary>
        /// These opacities are settable at run time; the drawing code shown here does not read
        /// them.
        /// </summary>
        internal static double PaneOpacity { get; set; } = 0.41;
        internal static double BackgroundOpacity { get; set; } = 0.26;
        internal static double PopupOpacity { get; set; } = 0.18;
        internal static double ScreenOpacity { get; set; } = 0.20;
        internal static double CellOpacity { get; set; } = 0.14;
        internal static double PageOpacity { get; set; } = 0.32;
        internal static double PreviewOpacity { get; set; } = 0.32;

        /// <summary>
        /// The randomised drawing, one method per motif. Each instance owns its own
        /// generator, seeded per surface, so the same seed always gives the same ink.
        /// </summary>
        sealed class Ink
        {
            public Ink(DrawingContext dc, Color accent, int seed, bool frozenAccent = false)
            {
                _dc = dc;
                _accent = accent;
                _frozenAccent = frozenAccent;
                _r = new Random(seed);
            }

            readonly Random _r;
            SolidColorBrush Accent(double alpha, bool dark)
            {
                if (!_frozenAccent)
                    return AccentBrush(alpha, dark);
                // Frozen drawings get their own frozen copy of the shaded accent.
                var frozen = new SolidColorBrush(TrashPolkaInk.Shade(_accent,
                    (TrashPolkaInk.Clamp(alpha, 0, 1) * 20 is var a ? (int)Math.Round(a) : 0, dark)));
                frozen.Freeze();
                return frozen;
            }

            /// <summary>A uniform draw between <paramref name="a"/> and <paramref name="b"/>.</summary>
            double R(double a, double b)
            {
                // The result lies in [a, b); with a greater than b it still works and falls in (b,
                // a].
                return a + _r.NextDouble() * (b - a);
            }

            SolidColorBrush B(Color c, double a = 1)
            {
                // The accent is remapped to the current accent brushes rather than
                // fixed, so switching theme recolours the backdrop.
                if (c == _accent) return Accent(a, false);
                // The alpha is truncated, not rounded: 0.9 gives 229.
                var brush = new SolidColorBrush(Color.FromArgb((byte)(a * 255), c.R, c.G, c.B));
                brush.Freeze();
                return brush;
            }

            DrawingContext _dc;
            Color _accent;

            /// <summary>Whether <see cref="Accent"/> returns a fixed frozen colour instead of the shared accent brush.</summary>
            bool _frozenAccent;
            static readonly Color Black = Color.FromRgb(11, 11, 11);
            static readonly Color Bone = Color.FromRgb(232, 228, 220);

            // ===================================================================
            // Backdrop
            // ===================================================================
            // Same ink as the TrashPolkaSplash mark - hexagonal ink blobs, dark pool
            // blots, drag smears, gauge rings, splatter bursts and brush arcs - but it
            // is laid across a whole surface (a screen, a panel, a dialog) rather than
            // behind one argument. Each place a backdrop goes calls Draw().

            public void Piece(Rect area)
            {
                Sleeve(area);

                var left = area.Left;
                var top = area.Top;
                var right = area.Right;
                var h = area.Height;
                // Two pool blots, the same "ink that has soaked in" motif TrashPolkaSplash uses.
                Splatter(new Point(right - 172, top + 0.82 * h), 44, Black);
                Splatter(new Point(left + 258, top + 0.25 * h), 24, _accent);
            }

            /// <summary>
            /// Covers the whole sheet in the ink's motifs: a faint grid layer, a scatter of
            /// brush strokes, smears, arcs and bursts, dot waves and hex mixes, then the
            /// larger set pieces and a sprinkle of droplets.
            /// </summary>
            void Sleeve(Rect area)
            {
                var wid = area.Right;
                var top = area.Top;
                var bot = area.Bottom;
                var left = area.Left;
                // Everything in this first layer is drawn at 35 percent of its own alpha, until
                // the Pop below.
                _dc.PushOpacity(0.35);
                // A faint first layer: a grid of hex clusters, halftone crescents and
                // splatters at reduced opacity.
                var cols = Math.Max(3, (int)(area.Width / 300));
                for (var i = 0; i < cols * 3; i++)
                {
                    // Each cell's centre is jittered within its own column and row slot, keeping
                    // spread even with no two stacked.
                    var cx = left + (i % cols + R(0.10, 0.90)) * area.Width / cols;
                    var cy = top + (i / cols + R(0.10, 0.90)) * area.Height / 3;
                    HexCluster(new Point(cx, cy), R(12, 30), 6 + _r.Next(8), R(0, 1) < 0.5, R(0, 1) < 0.5);
                    HalftoneArc(new Point(cx + R(-80, 80), cy + R(-80, 80)),
                        R(50, 90), R(110, 180), R(0, 360), R(70, 160), R(0, 1) < 0.5 ? _accent : Black);
                    Splatter(new Point(cx + R(-120, 120), cy + R(-120, 120)),
                        R(14, 30), R(0, 1) < 0.3 ? _accent : Black);
                }
                _dc.Pop();

                // The tilts the strokes are laid at.
                var angles = new double[] { -62, -35, -12, 8, 27, 51, 74 };

                // Steps of 230 to 320 keep the loop finite for any width; a zero or negative width
                // draws no strokes.
                for (var x = left + 60; x < wid; x += R(230, 320))
                {
                    for (var y = top + R(20, 120); y < bot; y += R(170, 260))
                    {
                        var px = x + R(-70, 70);
                        var pt = new Point(px, y);
                        var ang = angles[_r.Next(angles.Length)];
                        // Next(4) returns 0 to 3, so the default case is the fourth motif.
                        switch (_r.Next(4))
                        {
                            case 0:
                                Tilted(pt, ang, () =>
                                    DryBrush(new Point(pt.X - 180, pt.Y), new Point(pt.X + 180, pt.Y),
                                        R(26, 50), Black));
                                HexCluster(new Point(pt.X + R(-60, 60), pt.Y + R(-60, 60)),
                                    R(14, 24), 5 + _r.Next(6), false, R(0, 1) < 0.5);
                                break;
                            case 1:
                                Tilted(pt, ang, () =>
                                    SmearBar(new Rect(pt.X - 160, pt.Y - 13, 320, R(16, 30)), false, _accent));
                                Splatter(new Point(pt.X + R(-50, 50), pt.Y + R(-30, 30)),
                                    R(22, 44), Black);
                                break;
                            case 2:
                                // Thick brush arcs capped with a halftone crescent.
                                BrushArc(pt, R(70, 130), R(0, 360), R(90, 170), R(22, 38), Black);
                                HalftoneArc(pt, 40, 90, R(0, 360), R(80, 140), _accent);
                                break;
                            default:
                                Starburst(pt, 14, R(70, 120));
                                _dc.DrawEllipse(null, new Pen(B(_accent, 0.9), 2), pt, R(50, 90), R(50, 90));
                                HexCluster(new Point(pt.X + R(-40, 40), pt.Y + R(-40, 40)),
                                    R(10, 18), 6, true, R(0, 1) < 0.5);
                                break;
                        }
                    }
                }

                // Dot waves running across the sheet.
                for (var i = 0; i < cols * 3; i++)
                {
                    // The ranges assume a pane wider than about 140 and taller than 150; on
                    // smaller ones the bounds invert and the point falls outside, which the clip
                    // then hides.
                    var x = R(left - 60, wid - 200);
                    var y = R(top, bot - 150);
                    DotWave(new Point(x, y), R(260, 420), R(-50, 50), R(18, 40), R(0.012, 0.03),
                        4 + _r.Next(4), i % 3 == 0 ? Black : _accent);
                }

                for (var i = 0; i < cols * 5; i++)
                    HexMix(new Point(R(left, wid), R(top + 20, bot - 40)), R(11, 30), 5 + _r.Next(9));

                // A centre mark: a hex cluster, a drag smear, a brush arc, a drybrush
                // slash, a halftone crescent and a blot.
                var cxm = left + area.Width * 0.50;
                var cym = top + area.Height * 0.42;
                var mid = new Point(cxm, cym);
                HexCluster(new Point(mid.X - 60, mid.Y - 80), 28, 12, false, false);
                var a = -18;
                // The smear is drawn rotated about the mark's centre, so its rect is laid out
                // level and tilted afterwards.
                Tilted(mid, a, () =>
                    SmearBar(new Rect(mid.X - area.Width * 0.45, mid.Y + 40,
                        area.Width * 0.9, 36), false, _accent));
                BrushArc(mid, 220, 160, 150, 56, Black);
                DryBrush(new Point(mid.X - 300, mid.Y + 260),
                    new Point(mid.X + 320, mid.Y - 240), 60, Black);
                HalftoneArc(new Point(mid.X + 80, mid.Y + 60), 120, 220, 200, 130, _accent);
                Splatter(new Point(mid.X + 140, mid.Y + 200), 58, Black);

                // A starburst and an accent ring about the centre mark.
                Starburst(new Point(mid.X - 220, mid.Y - 60), 20, 160);
                _dc.DrawEllipse(null, new Pen(B(_accent, 0.9), 2.4), mid, 170, 160);

                // A second mark down the right edge: halftone crescent, upright smear,
                // brush arc, hexes, blot and drybrush slash, ringed in accent.
                var edge = new Point(wid - 200, top + area.Height * 0.58);
                HalftoneArc(edge, 150, 200, -150, 120, _accent);
                Tilted(edge, 12, () =>
                    SmearBar(new Rect(edge.X - 22, top - 20, 44, area.Height * 0.9), true, _accent));
                BrushArc(new Point(edge.X + 40, edge.Y - 30), 175, 200, 140, 46, Black);
                HexCluster(new Point(edge.X + 50, edge.Y - 230), 26, 9, false, false);
                HexCluster(new Point(edge.X - 120, edge.Y - 150), 14, 7, true, true);
                Splatter(new Point(edge.X - 10, edge.Y + 90), 70, Black);
                DryBrush(new Point(edge.X - 230, edge.Y + 210), new Point(edge.X + 230, edge.Y - 20), 52, Black);
                Starburst(new Point(edge.X - 150, edge.Y - 20), 22, 140);
                _dc.DrawEllipse(null, new Pen(B(_accent, 0.9), 2.2), new Point(edge.X + 20, edge.Y - 60), 110, 104);
                Splatter(new Point(edge.X + 120, edge.Y - 330), 20, _accent);

                // A third mark near the top left, ringed in black.
                var g2 = new Point(left + 140, top + 230);
                HexCluster(new Point(g2.X - 40, g2.Y - 90), 20, 10, false, true);
                HexCluster(new Point(g2.X + 70, g2.Y + 40), 11, 6, true, false);
                Tilted(g2, -28, () =>
                    SmearBar(new Rect(g2.X - 200, g2.Y + 30, 380, 24), false, _accent));
                DryBrush(new Point(g2.X + 60, g2.Y - 220), new Point(g2.X - 40, g2.Y + 260), 40, Black);
                HalftoneArc(new Point(g2.X + 20, g2.Y + 120), 70, 120, 20, 140, Black);
                Splatter(new Point(g2.X + 90, g2.Y + 170), 30, _accent);
                _dc.DrawEllipse(null, new Pen(B(Black, 0.85), 1.4), g2, 120, 112);

                var g1 = new Point(left + area.Width * 0.38, top + area.Height * 0.18);
                BubbleHalo(new Point(g1.X + 180, g1.Y + 260), 300);
                // The tattoo's cell size follows the pane height, held between 26 and 44; a 770
                // high pane gives 35.
                TattooPiece(g1, Clamp(area.Height / 22, 26, 44));

                // A second tattoo at the top right, crowded by a mist of bubbles.
                var hr = new Point(wid - area.Width * 0.20, top + area.Height * 0.12);
                BubbleHalo(new Point(hr.X + 120, hr.Y + 220), 220);
                TattooPiece(hr, Clamp(area.Height / 30, 20, 34));

                // Dot clumps and streak-tipped splats.
                DotClump(new Point(left + area.Width * 0.18, top + area.Height * 0.78), 90);
                DotClump(new Point(wid - area.Width * 0.12, top + area.Height * 0.82), 70);
                StreakSplat(new Point(left + area.Width * 0.12, top + area.Height * 0.30), 46);
                StreakSplat(new Point(left + area.Width * 0.70, top + area.Height * 0.85), 40);

                // Scattered ink droplets, plus the odd larger free drop.
                for (var i = 0; i < cols * 20; i++)
                {
                    var p = new Point(R(left, wid), R(top, bot));
                    // Cubing a uniform draw pushes most radii toward 0.7, with only the odd drop
                    // near 4.7.
                    var r = Math.Pow(R(0, 1), 3) * 4 + 0.7;
                    // Every fourth droplet is accent, the rest black.
                    _dc.DrawEllipse(B(i % 4 == 0 ? _accent : Black, 0.9), null, p, r, r);
                }
            }

            /// <summary>
            /// A whole tattoo built from the ink's own motifs: a body of flat-top hexagon
            /// cells, bone and black with the odd accent hub, joined by bone lacing; two
            /// sets of black strands off its ends, each tipped with a bead; and a gauge
            /// graphic above it.
            /// </summary>
            void TattooPiece(Point at, double r)
            {
                var gap = Math.Max(3, r * 0.12);
                // Hex centres for radius r sit sqrt(3)r apart across and 1.5r down; the gap is
                // added so cells don't touch: r 35 gives gap 4.2, dx about 64.8.
                var dx = r * Math.Sqrt(3) + gap;
                var dy = r * 1.5 + gap * 0.87;

                // Flat-top hex cells of a staggered column grid, below (at.x, at.y).
                Point Cell(int t, int ci) =>
                    // Each row shifts half a cell further, staggered hex packing.
                    new Point(at.X + dx * (t + ci / 2.0), at.Y + r * 4.2 + dy * ci);
                var cells = new List<(int T, int Ci)>();
                for (var ci = 0; ci < 7; ci++)
                {
                    // Rows 0 and 6 hold two cells, odd rows four and the rest three, giving a
                    // rounded body of 22 cells.
                    var count = ci is 0 or 6 ? 2 : 3 + ci % 2;
                    // Shifting the first column back by half the row keeps the staggered rows
                    // roughly under one another.
                    var t0 = -ci / 2 + (ci > 3 ? 1 : 0);
                    for (var t = t0; t < t0 + count; t++) cells.Add((t, ci));
                }

                var bonePen = B(Bone, 1);
                var inkBrush = B(Black, 1);
                foreach (var (t, ci) in cells)
                {
                    var cp = Cell(t, ci);
                    Hex(cp, r, Black, true);
                    // Next(7) gives 0 to 6; values 4 to 6 leave a plain black cell.
                    switch (_r.Next(7))
                    {
                        case 0 or 1: // bone ring with a black core
                            Hex(cp, r * 0.62, Bone, true);
                            Hex(cp, r * 0.40, Black, true);
                            break;
                        case 2: _dc.DrawEllipse(B(_accent), null, cp, r * 0.17, r * 0.17); break; // Accent aperture hub
                        case 3: // two nested bone rings
                            Hex(cp, r * 0.60, Bone, true);
                            Hex(cp, r * 0.46, Black, true);
                            Hex(cp, r * 0.30, Bone, true);
                            break;
                    }
                }

                // Bone lacing between cells, each end beaded.
                var lace = new Pen(bonePen, Math.Max(2, r * 0.10));
                for (var k = 0; k < 4; k++)
                {
                    var (t, ci) = cells[_r.Next(cells.Count)];
                    // The mate may fall outside the body, so a lace can end on an empty spot.
                    var mate = (t + (_r.Next(2) == 0 ? 0 : -1),
                        ci + 1 + _r.Next(2));
                    var mp = Cell(mate.Item1, mate.Item2);
                    var cp = Cell(t, ci);
                    _dc.DrawLine(lace, cp, new Point(cp.X, (cp.Y + mp.Y) / 2));
                    _dc.DrawLine(lace, new Point(cp.X, (cp.Y + mp.Y) / 2), mp);
                    _dc.DrawEllipse(inkBrush, lace, mp, r * 0.24, r * 0.24);
                }

                var brush = new Pen(inkBrush, Math.Max(1.6, r * 0.07));
                // Six strands off the last cell, each ending in a bead.
                var tip = Cell(cells[^1].Item1, cells[^1].Item2);
                for (var i = 0; i < 6; i++)
                {
                    // Each strand starts further right and runs longer than the one before, so the
                    // six fan out without crossing.
                    var a = tip + new Vector(r * 0.30 * i, r);
                    var b2 = a + new Vector(0, r * (1.2 + i * 0.35));
                    var c2 = b2 + new Vector(r * (1 + i * 0.2), r * (1 + i * 0.2));
                    var e2 = c2 + new Vector(0, r * R(0.8, 2));
                    _dc.DrawLine(brush, a, b2);
                    _dc.DrawLine(brush, b2, c2);
                    _dc.DrawLine(brush, c2, e2);
                    _dc.DrawEllipse(inkBrush, null, e2, r * 0.13, r * 0.13);
                }

                // Four more strands off the first cell, beaded the same way.
                var o = Cell(cells[0].Item1, cells[0].Item2);
                for (var i = 0; i < 4; i++)
                {
                    var a = o + new Vector(-r * 1.2, -r * 0.4 * i);
                    var b2 = a + new Vector(-r * (1.5 + i * 0.5), -r * (1.5 + i * 0.5));
                    var c2 = b2 + new Vector(-r * 2, 0);
                    _dc.DrawLine(brush, a, b2);
                    _dc.DrawLine(brush, b2, c2);
                    _dc.DrawEllipse(inkBrush, null, c2, r * 0.12, r * 0.12);
                }

                // And a gauge graphic above the body.
                Gauge(new Point(at.X + dx * 0.2, at.Y + r * 0.6), r * 2.6);
            }

            /// <summary>Gauge rings, hatch arcs, tick dots and an aperture.</summary>
            void Gauge(Point c, double rad)
            {
                var gauge = B(Black, 1);
                // A thick black ring of brush strokes.
                BrushArc(c, rad, 0, 360, rad * 0.22, Black);
                // Accent iris ring, ringed with scattered dots.
                _dc.DrawEllipse(null, new Pen(B(_accent, 0.8), 1.6), c, rad * 1.04, rad * 1.04);

                for (var i = 0; i < 40; i++)
                {
                    var rr = R(0, 2 * Math.PI);
                    // Dots spread from 0.95 to 1.25 times the radius, the outer limit set by
                    // Scale.
                    var dr = rad * R(0.95, Scale);
                    var s = R(0.6, 2.4);
                    _dc.DrawEllipse(B(i % 3 == 0 ? Black : _accent, 0.9), null,
                        new Point(c.X + Math.Cos(rr) * dr, c.Y + Math.Sin(rr) * dr), s, s);
                }

                // Hatch caps.
                var hatchPen = new Pen(gauge, Math.Max(1.4, rad * 0.025));
                foreach (var f in new[] { 0.78, 0.62, 0.48 })
                {
                    var st = R(0, 360);
                    var sweep = R(120, 260);
                    var rr = rad * f;
                    // Angles are in degrees here and converted per point.
                    var p0 = new Point(c.X + rr * Math.Cos(st * Math.PI / 180), c.Y + rr * Math.Sin(st * Math.PI / 180));
                    var et = st + sweep;
                    var p1 = new Point(c.X + rr * Math.Cos(et * Math.PI / 180), c.Y + rr * Math.Sin(et * Math.PI / 180));
                    var arc = new PathGeometry(new[]
                    {
                        new PathFigure(p0, new[] { new ArcSegment(p1, new Size(rr, rr), 0, sweep > 180, SweepDirection.Clockwise, true) }, false)
                    });
                    arc.Freeze();
                    _dc.DrawGeometry(null, new Pen(gauge, rad * 0.06), arc);
                }

                // Aperture tick notches.
                for (var i = 0; i < 9; i++)
                {
                    var a = i * Math.PI * 2 / 9 + R(-0.1, 0.1);
                    var p0 = new Point(c.X + Math.Cos(a) * rad * 0.86, c.Y + Math.Sin(a) * rad * 0.86);
                    var p1 = new Point(c.X + Math.Cos(a) * rad * 0.55, c.Y + Math.Sin(a) * rad * 0.55);
                    // Each notch bends 0.3 radians on its inner leg, giving the hooked aperture
                    // blade.
                    var p2 = new Point(c.X + Math.Cos(a + 0.3) * rad * 0.4, c.Y + Math.Sin(a + 0.3) * rad * 0.40);
                    _dc.DrawLine(hatchPen, p0, p1);
                    _dc.DrawLine(hatchPen, p1, p2);
                }

                // Centre aperture: accent iris ring, accent hex, black pinhole hex.
                _dc.DrawEllipse(null, new Pen(B(_accent, 1), rad * 0.04), c, rad * 0.24, rad * 0.24);
                Hex(c, rad * 0.16, _accent, true);
                Hex(c, rad * 0.08, Black, true);
            }

            /// <summary>
            /// A mist of outlined and solid ink bubbles around a point, thinning toward
            /// the rim.
            /// </summary>
            void BubbleHalo(Point c, double radius)
            {
                var ink = B(Black, 0.9);
                for (var i = 0; i < 420; i++)
                {
                    var rr = R(0, 2 * Math.PI);
                    // The square root spreads points evenly over the disc area instead of bunching
                    // them at the centre.
                    var dr = radius * Math.Sqrt(R(0, 1));
                    // Points are skipped more often the further out they lie, up to 60 percent at
                    // the rim, so the mist thins outwards.
                    if (R(0, 1) < (dr / radius) * 0.6) continue;
                    var s = R(2.5, 6.5) * (1 - (dr / radius) * 0.5);
                    var p = new Point(c.X + Math.Cos(rr) * dr, c.Y + Math.Sin(rr) * dr);
                    if (R(0, 1) < 0.5) _dc.DrawEllipse(ink, null, p, s, s);
                    else _dc.DrawEllipse(null, new Pen(ink, s * 0.5), p, s * 0.8, s * 0.8);
                }
            }

            /// <summary>
            /// A blotted cluster of accent dots, larger toward the centre.
            /// </summary>
            void DotClump(Point c, double radius)
            {
                for (var i = 0; i < 70; i++)
                {
                    var rr = R(0, 2 * Math.PI);
                    // An exponent under 1 pushes points slightly outward, while their size shrinks
                    // toward the rim.
                    var dr = radius * Math.Pow(R(0, 1), 0.8);
                    var s = (1 - dr / radius) * R(6, 16) + 1.2;
                    _dc.DrawEllipse(B(_accent, 0.9), null,
                        new Point(c.X + Math.Cos(rr) * dr, c.Y + Math.Sin(rr) * dr), s, s);
                }
            }

            /// <summary>
            /// A black blot being flicked: the splatter plus a few thrown-off streaks,
            /// each ending in a dot.
            /// </summary>
            void StreakSplat(Point c, double size)
            {
                Splatter(c, size, Black);

                var streak = B(Black, 1);
                for (var i = 0; i < 5; i++)
                {
                    var rr = R(0, 2 * Math.PI);
                    var len = size * R(2.5, 5.0);
                    var to = new Point(c.X + Math.Cos(rr) * len, c.Y + Math.Sin(rr) * len);
                    _dc.DrawLine(new Pen(streak, R(1.5, 3.5))
                    {
                        EndLineCap = PenLineCap.Triangle
                    }, c, to);
                    _dc.DrawEllipse(streak, null, to, R(2, 5), R(2, 5));
                }
            }

            void Tilted(Point about, double degrees, Action draw)
            {
                // The rotation only lasts for the draw callback; Pop restores the previous
                // transform.
                _dc.PushTransform(new RotateTransform(degrees, about.X, about.Y));
                draw();
                _dc.Pop();
            }

            /// <summary>
            /// A brush arc with several wrist strokes lying side by side, so the curve
            /// has the banding and ragged feathered ends a loaded brush leaves, rather
            /// than one flat stroke.
            /// Each stroke is its own arc segment broken into dashes, with more dash gaps
            /// toward the feathered ends like a dragged brush, and the whole stack is
            /// varied in opacity and weight.
            /// </summary>
            void BrushArc(Point c, double radius, double startDeg, double sweepDeg, double width, Color col)
            {
                // Stroke count follows width: a width of 30 gives 42 side-by-side strokes.
                var strokes = (int)(width * 1.4);
                for (var i = 0; i < strokes; i++)
                {
                    var r = radius + ((double)i / strokes - 0.5) * width;
                    var towardEdge = Math.Abs((double)i / strokes - 0.5) * 2; // 0 at the middle, 1 at an edge
                    // Edge strokes start and stop further in, so the band frays at both ends.
                    var from = startDeg + R(0, 15 + towardEdge * 30);
                    var to = startDeg + sweepDeg - R(0, 10 + towardEdge * 50);
                    var a = from;
                    // If the trims meet or pass each other for a short sweep, the stroke is
                    // skipped.
                    while (a < to)
                    {
                        // Dashes are at most 70 degrees, so the large-arc flag below is never set
                        // here.
                        var next = Math.Min(to, a + R(15, 70));
                        var p0 = new Point(c.X + r * Math.Cos(a * Math.PI / 180), c.Y + r * Math.Sin(a * Math.PI / 180));
                        var p1 = new Point(c.X + r * Math.Cos(next * Math.PI / 180), c.Y + r * Math.Sin(next * Math.PI / 180));
                        var arc = new PathGeometry(new[]
                        {
                            new PathFigure(p0, new[]
                            {
                                new ArcSegment(p1, new Size(r, r), 0, next - a > 180,
                                    SweepDirection.Clockwise, true)
                            }, false)
                        });
                        arc.Freeze();
                        var thickness = towardEdge < 0.6 ? R(2.4, 4) : R(1, 2.4);
                        _dc.DrawGeometry(null, new Pen(B(col, R(0.7, 1)), thickness)
                        {
                            StartLineCap = PenLineCap.Round,
                            EndLineCap = PenLineCap.Triangle
                        }, arc);
                        // Gaps appear in 10 percent of steps in the middle strokes and up to 55
                        // percent at the edges.
                        a = next + (R(0, 1) < 0.10 + towardEdge * 0.45 ? R(2, 10) : 0);
                    }
                }
            }


            /// <summary>
            /// Rows of staggered dots hanging from a wavy stroke - the dripping,
            /// edge-feathered trail that marker-on-newsprint glitch art leaves behind.
            /// Several offset rows read as one thick, ragged stroke.
            /// </summary>
            void DotWave(Point start, double length, double angleDeg, double amp, double freq, int rows, Color col)
            {
                var a = angleDeg * Math.PI / 180;
                var phase = R(0, 6);
                var direction = new Vector(Math.Cos(a), Math.Sin(a));
                var normal = new Vector(-direction.Y, direction.X);
                for (var row = 0; row < rows; row++)
                {
                    // Weight strongest in the middle row.
                    var weight = 1 - Math.Abs(row - (rows - 1) / 2.0) / ((rows + 1) / 2.0);
                    for (double s = 0; s < length; s += 11)
                    {
                        var wobble = amp * Math.Sin(s * freq * Math.PI * 2 / 10 + phase);
                        // Dot size is smallest at both ends of the wave and full in the middle.
                        var taper = 0.5 + 0.5 * Math.Sin(s / length * Math.PI);
                        var size = 4.8 * weight * taper;
                        // Too-small dots are dropped rather than drawn as specks.
                        if (size < 0.9) continue;
                        // Odd steps shift 2 pixels along the normal, staggering neighbouring dots.
                        var p = start + direction * s + normal * (wobble + (row - (rows - 1) / 2.0) * 11 + (s / 11 % 2) * 2);
                        _dc.DrawEllipse(B(col, 0.92), null, p, size, size);
                    }
                }
            }

            /// <summary>
            /// A crescent of fine halftone dots: scattered spots at the start of the
            /// sweep, growing to near-touching dots toward its end.
            /// </summary>
            void HalftoneArc(Point c, double r0, double r1, double startDeg, double sweepDeg, Color col)
            {
                for (double r = r0; r <= r1; r += 13)
                {
                    // The angular step shrinks as the radius grows, so dots keep the same pixel
                    // spacing on every ring; at r 60 it is about 12.4 degrees.
                    var ringStep = 13.0 / r * 180 / Math.PI; // ~13px spacing along each ring
                    for (var dot = 0.0; dot <= sweepDeg; dot += ringStep)
                    {
                        var t = dot / sweepDeg;
                        // This is 1 on the middle ring and 0 on the inner and outer ones, so the
                        // crescent is thickest in the middle.
                        var ringCenter = 1 - Math.Abs((r - r0) / (r1 - r0) - 0.5) * 2;
                        // Size grows with t, so dots start tiny and those under 0.9 are skipped.
                        var size = 5.6 * Math.Pow(t, 0.9) * (0.45 + 0.55 * ringCenter);
                        if (size < 0.9) continue;
                        var d = (startDeg + dot) * Math.PI / 180;
                        _dc.DrawEllipse(B(col, 0.95), null,
                            new Point(c.X + r * Math.Cos(d), c.Y + r * Math.Sin(d)), size, size);
                    }
                }
            }

            void Starburst(Point c, int rays, double reach)
            {
                var pen = new Pen(B(Black, 0.8), 1);
                for (var i = 0; i < rays; i++)
                {
                    var a = R(0, 2 * Math.PI);
                    var len = reach * Math.Pow(R(0.2, 1), 0.6);
                    var tip = new Point(c.X + Math.Cos(a) * len, c.Y + Math.Sin(a) * len);
                    _dc.DrawLine(pen, c, tip);
                    if (R(0, 1) < 0.35) _dc.DrawEllipse(B(Black, 1), null, tip, 3.2, 3.2);
                }

                _dc.DrawEllipse(B(Black, 1), null, c, 4.5, 4.5);
            }

            /// <summary>
            /// A cluster of flat-top hexagon cells, the dark counterpart to the
            /// splash's hex logo: grown from the centre so the cells abut, with
            /// the occasional accent cell stirred in.
            /// </summary>
            void HexCluster(Point at, double r, int count, bool outlineOnly, bool colorBone)
            {
                var dx = r * Math.Sqrt(3) + 4;
                var dy = r * 1.5 + 3.5;
                // Cells are axial hex coordinates; the six directions are the six neighbours, so
                // every new cell touches one already placed.
                var used = new HashSet<(int, int)> { (0, 0) };
                var cells = new List<(int, int)> { (0, 0) };
                // Each pass adds at most one cell, but growth never runs out of free neighbours,
                // so the loop always ends; count 0 or 1 still draws the centre cell.
                while (cells.Count < count)
                {
                    var (t, ci) = cells[_r.Next(cells.Count)];
                    var dir = new[] { (1, 0), (-1, 0), (0, 1), (0, -1), (1, -1), (-1, 1) }[_r.Next(6)];
                    var next = (t + dir.Item1, ci + dir.Item2);
                    if (used.Add(next)) cells.Add(next);
                }

                foreach (var (t, ci) in cells)
                {
                    var c = new Point(at.X + dx * (t + ci / 2.0), at.Y + dy * ci);
                    var roll = _r.Next(10);
                    // Four rolls in ten give accent; the rest are bone or black as asked.
                    var color = roll < 4 ? _accent : colorBone ? Bone : Black;
                    // Rolls 0, 3, 6 and 9 fill, but 0 and 3 are accent, so filled cells are mostly
                    // accent.
                    var fill = !outlineOnly && roll % 3 == 0; // a filled cell every few
                    Hex(c, r, color, fill);
                }
            }

            /// <summary>
            /// A hexagon cluster with visible gaps between the cells (so the art
            /// underneath reads through), mixing black and accent cells.
            /// </summary>
            void HexMix(Point at, double r, int count)
            {
                var dx = r * Math.Sqrt(3) + 4;
                var dy = r * 1.5 + 3.5;
                var used = new HashSet<(int, int)> { (0, 0) };
                var cells = new List<(int, int)> { (0, 0) };
                var dirs = new[] { (1, 0), (-1, 0), (0, 1), (0, -1), (1, -1), (-1, 1) };
                while (cells.Count < count)
                {
                    var (t, ci) = cells[_r.Next(cells.Count)];
                    var dir = dirs[_r.Next(6)];
                    if (used.Add((t + dir.Item1, ci + dir.Item2)))
                        cells.Add((t + dir.Item1, ci + dir.Item2));
                }

                foreach (var (t, ci) in cells)
                {
                    var c = new Point(at.X + dx * (t + ci / 2.0), at.Y + dy * ci);
                    Hex(c, r, R(0, 1) < 0.5 ? _accent : Black, R(0, 1) < 0.45);
                }
            }

            void Hex(Point c, double r, Color col, bool fill)
            {
                var geo = new StreamGeometry();
                using (var ctx = geo.Open())
                {
                    for (var i = 0; i < 6; i++)
                    {
                        // Starting at 30 degrees puts vertices at the sides and flat edges at the
                        // top and bottom.
                        var a = Math.PI / 6 + i * Math.PI / 3;
                        var p = new Point(c.X + r * Math.Cos(a), c.Y + r * Math.Sin(a));
                        if (i == 0) ctx.BeginFigure(p, fill, true);
                        else ctx.LineTo(p, true, true);
                    }
                }

                geo.Freeze();
                _dc.DrawGeometry(fill ? B(col, 0.92) : null,
                    fill ? null : new Pen(B(col, 0.95), Math.Max(2, r * 0.13)) { LineJoin = PenLineJoin.Miter },
                    geo);
            }

            /// <summary>
            /// A slashed drybrush stroke: a feathered body, with bristle lines stacked
            /// along its length at varied opacity and broken by gaps, and a few stray
            /// marks spattered past the tip.
            /// </summary>
            void DryBrush(Point a, Point b, double width, Color col)
            {
                var d = b - a;
                var len = d.Length;
                // A zero-length stroke normalises to NaN and draws nothing visible.
                d.Normalize();
                var n = new Vector(-d.Y, d.X);

                // The stroke body itself: a feathered brush diamond, only slightly
                // ragged at the ends.
                var body = new StreamGeometry();
                using (var ctx = body.Open())
                {
                    const int steps = 40;
                    var tops = new List<Point>();
                    var bottoms = new List<Point>();
                    for (var i = 0; i <= steps; i++)
                    {
                        var t = (double)i / steps;
                        // The sine on t to the power 0.7 makes the body widest before its middle,
                        // tapering to a point at both ends.
                        var half = width * 0.38 * Math.Sin(Math.PI * Math.Pow(t, 0.7))
                                   * (0.85 + R(0, 0.15));
                        // The top edge runs to 92 percent of the length and the bottom to 86,
                        // slanting the tip.
                        tops.Add(a + d * (len * t * 0.92) + n * (half + R(-2, 2)));
                        bottoms.Add(a + d * (len * t * 0.86) - n * (half * R(0.75, 1) + R(-2, 2)));
                    }

                    ctx.BeginFigure(tops[0], true, true);
                    foreach (var p in tops.Skip(1)) ctx.LineTo(p, true, true);
                    for (var i = bottoms.Count - 1; i >= 0; i--) ctx.LineTo(bottoms[i], true, true);
                }

                body.Freeze();
                _dc.DrawGeometry(B(col, 0.95), null, body);

                // The bristle rows inside the slash: thin strokes running along it,
                // each with its own opacity, so the stroke is built up in layers the
                // way a loaded brush has ragged and skipped bristles rather than
                // being a flat translucent shape.
                {
                    // Row count follows width: 60 gives 96 bristle rows.
                    var rows = (int)(width * 1.6);
                    for (var i = 0; i < rows; i++)
                    {
                        var across = ((double)i / rows - 0.5) * width;
                        var edge = Math.Abs(across) / (width / 2);
                        // Rows near the edge start later and stop sooner.
                        var start = R(0, 0.18 + edge * 0.25) * len;
                        var end = len - R(0, 0.10 + edge * 0.45) * len;
                        var s = start;
                        // Each run is at least 8 percent of the length, so the loop ends.
                        while (s < end)
                        {
                            var runLen = R(len * 0.08, len * 0.5);
                            var next = Math.Min(end, s + runLen);
                            var p0 = a + d * s + n * (across + R(-0.6, 0.6));
                            var p1 = a + d * next + n * (across + R(-1.2, 1.2));
                            _dc.DrawLine(new Pen(B(col, R(0.75, 1)), R(1.2, 2.6))
                            {
                                StartLineCap = PenLineCap.Round,
                                EndLineCap = PenLineCap.Triangle
                            }, p0, p1);
                            // Occasionally the bristles miss for a gap.
                            s = next + (R(0, 1) < 0.15 + edge * 0.4 ? R(4, 18) : 0);
                        }
                    }

                    // And a few short stray marks spattered past the tip.
                    for (var i = 0; i < 14; i++)
                    {
                        var ac = R(-width / 2, width / 2);
                        var p0 = a + d * (len * R(0.85, 0.98)) + n * ac;
                        var p1 = p0 + d * R(20, 70) + n * R(-6, 6);
                        _dc.DrawLine(new Pen(B(col, R(0.5, 0.9)), R(0.8, 1.6))
                        {
                            EndLineCap = PenLineCap.Triangle
                        }, p0, p1);
                    }
                }
            }

            void SmearBar(Rect r, bool vertical, Color col)
            {
                var fade = new LinearGradientBrush
                {
                    StartPoint = new Point(0, 0),
                    EndPoint = vertical ? new Point(0, 1) : new Point(1, 0)
                };
                // Only alpha matters in an opacity mask: the bar is solid to 62 percent of its
                // length, then fades out.
                fade.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), 0));
                fade.GradientStops.Add(new GradientStop(Color.FromArgb(255, 0, 0, 0), 0.62));
                fade.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 1));
                fade.Freeze();
                // The mask covers the bar and every drag line until the Pop below.
                _dc.PushOpacityMask(fade);
                _dc.DrawRectangle(B(col, 0.55), null, r);
                var extent = vertical ? r.Width : r.Height;
                // The step is always at least 0.8, so the loop ends; an empty bar draws only its
                // fill.
                for (double s = 0; s < extent; s += R(0.8, 2.2))
                {
                    // One drag line per step across the bar.
                    var off = R(0, 0.12);
                    var end = R(0.75, 1.05);
                    var p0 = vertical
                        ? new Point(r.X + s, r.Y + r.Height * off)
                        : new Point(r.X + r.Width * off, r.Y + s);
                    var p1 = vertical
                        ? new Point(r.X + s + R(-2, 2), r.Y + r.Height * end)
                        : new Point(r.X + r.Width * end, r.Y + s + R(-2, 2));
                    var lighter = R(0, 1) < 0.15;
                    var wobble = R(0.35, 0.95);
                    // Accent lines go through the live accent brush, lighter picking its dark
                    // shade, so the smears recolour with the theme.
                    var brush = col == _accent ? Accent(wobble, lighter)
                        : B(
                            lighter ? Color.FromRgb(
                        (byte)(col.R * 0.55), (byte)(col.G * 0.55), (byte)(col.B * 0.55)) : col, wobble);
                    _dc.DrawLine(new Pen(brush, R(0.8, 2)), p0, p1);
                }

                _dc.Pop();
            }

            /// <summary>
            /// A splattered blot: merging wobbly blobs, a thrown fan of droplets and
            /// short dribbles, and a few drips running down from it.
            /// </summary>
            void Splatter(Point c, double size, Color col)
            {
                var ink = B(col, 0.96);

                // The throw: big fluid blobs with their own wobbly rims, so
                // neighbouring blobs merge rather than stand off as sharp discs.
                for (var i = 0; i < 9; i++)
                {
                    var center = new Point(c.X + R(-size * 0.6, size * 0.6),
                        c.Y + R(-size * 0.3, size * 0.3));
                    var blobR = size * R(0.28, 0.55);
                    var blob = new StreamGeometry();
                    using (var ctx = blob.Open())
                    {
                        const int steps = 40;
                        var p1 = R(0, 6);
                        var p2 = R(0, 6);
                        for (var s = 0; s <= steps; s++)
                        {
                            var t = s * Math.PI * 2 / steps;
                            var rr = blobR * (1 + 0.12 * Math.Sin(t * 4 + p1)
                                                + 0.07 * Math.Sin(t * 7 + p2) + R(-0.04, 0.04));
                            // Squashing y to 0.85 makes the blobs slightly wider than tall.
                            var pt = new Point(center.X + rr * Math.Cos(t), center.Y + rr * Math.Sin(t) * 0.85);
                            if (s == 0) ctx.BeginFigure(pt, true, true);
                            else ctx.LineTo(pt, true, true);
                        }
                    }

                    blob.Freeze();
                    _dc.DrawGeometry(ink, null, blob);
                }

                // The thrown fan, kept as dots deliberately: droplets in flight.
                for (var i = 0; i < 260; i++)
                {
                    var rr = R(0, 2 * Math.PI);
                    var range = size * (0.75 + Math.Pow(R(0, 1), 1.8) * 1.9);
                    // Droplets shrink as they are thrown further; the 0.6 floor keeps even the
                    // furthest visible.
                    var dr = Math.Max(0.6, size * 0.075 * Math.Pow(R(0, 1), 3) * (2.7 - range / size));
                    // The fan is stretched sideways (1.15) and flattened (0.8) to look thrown.
                    var dot = new Point(c.X + Math.Cos(rr) * range * 1.15, c.Y + Math.Sin(rr) * range * 0.8);
                    // Only larger droplets can become dribbles.
                    if (R(0, 1) < 0.08 && dr > 1.4)
                    {
                        // Dribble along the throw, not hairs off the rim.
                        var tail = dot + new Vector(Math.Cos(rr), Math.Sin(rr)) * dr * R(2, 3.5);
                        _dc.DrawLine(new Pen(ink, dr * 1.4)
                        {
                            StartLineCap = PenLineCap.Round,
                            EndLineCap = PenLineCap.Round
                        }, dot, tail);
                    }
                    else
                    {
                        _dc.DrawEllipse(ink, null, dot, dr, dr * R(0.85, 1.15));
                    }
                }

                // Drips running down from the blot, narrowing to a bead at the foot.
                var trailCount = 4 + _r.Next(4);
                for (var i = 0; i < trailCount; i++)
                {
                    var x = c.X + R(-size * 0.75, size * 0.75);
                    // Drips start a little below the centre, so they hang out of the blot.
                    var y0 = c.Y + size * 0.15;
                    var y1 = y0 + R(size * 0.5, size * 1.8);
                    var topWidth = R(4, 9);
                    var footWidth = topWidth * 0.45;
                    var drip = new StreamGeometry();
                    using (var ctx = drip.Open())
                    {
                        ctx.BeginFigure(new Point(x - topWidth / 2, y0), true, true);
                        ctx.LineTo(new Point(x + topWidth / 2, y0), true, true);
                        ctx.LineTo(new Point(x + footWidth / 2, y1), true, true);
                        ctx.LineTo(new Point(x - footWidth / 2, y1), true, true);
                    }

                    drip.Freeze();
                    _dc.DrawGeometry(ink, null, drip);
                    _dc.DrawEllipse(ink, null, new Point(x, y1), footWidth * 1.1, footWidth * 1.35);
                }
            }
        }
    }
}
